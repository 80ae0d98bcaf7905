/*
 * Reads and writes the compound data as a password-protected zip archive using SharpZipLib.
 * Loading clears the held data, reads each entry into a byte array stored under the entry's name,
 * and then marks the data as loaded. Saving replaces the target file and writes one entry per
 * internal filename, setting size and CRC-32 before the data. Both operations run under _lockObj,
 * so a load and a save on the same instance do not overlap.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace milador.evvodor.loaddata.fileloaders
{
    public class ZipCompoundDataProvider : ACompoundDataProvider
    {
        #region interface ICompoundDataProvider from class ACompoundDataProvider override

        /// <summary>
        /// loads from zip file, is able to deal with binary content
        /// </summary>
        protected override void aLoad(FileInfo zipFile, string password)
        {
            lock (_lockObj)
            {
                // Earlier data is dropped first, so a load replaces the contents instead of
                // merging into them.
                clearData();
                using (var fs = File.OpenRead(zipFile.FullName))
                {
                    using (ZipInputStream zipStream = new ZipInputStream(fs))
                    {
                        // First of all, set Password for the ZipFile               
                        zipStream.Password = password;

                        ZipEntry ent;
                        while ((ent = zipStream.GetNextEntry()) != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                int size = 2048;
                                byte[] data = new byte[2048];
                                // Copies the current entry in chunks of up to 2048 bytes until
                                // Read returns 0 at the entry's end; for example, a 5000-byte
                                // entry can take reads of 2048, 2048 and 904 bytes, then 0.
                                while (true)
                                {
                                    size = zipStream.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        ms.Write(data, 0, size);
                                    }
                                    else break;
                                }
                                ms.Position = 0;
                                var dataRead = ms.ToArray();
                                _filesByName.Add(ent.Name, dataRead);
                            }
                        }
                        zipStream.Close();
                    }
                    fs.Close();
                }
                // Set only after every entry has been read; an exception while reading leaves the
                // flag unset, even though the earlier data is already cleared.
                _isLoaded = true;
            }
        }

        protected override void aSave(FileInfo zipFile, string password)
        {
            lock (_lockObj)
            {
                if (zipFile.Exists)
                {
                    File.Delete(zipFile.FullName);
                }
                using (FileStream fs = File.Create(zipFile.FullName))
                {
                    using (ZipOutputStream zipOStream = new ZipOutputStream(fs))
                    {
                        zipOStream.Password = password;
                        // Entry names keep their backslashes, which the readers' patterns expect.
                        zipOStream.NameTransform = null;
                        Crc32 crc32 = new Crc32();
                        foreach (string filename in InternalFilenames)
                        {
                            ZipEntry entry = new ZipEntry(filename);
                            // Each entry is stamped with the time of the save, not the time of the
                            // data.
                            entry.DateTime = DateTime.Now;

                            byte[] dataAsBin = DataByName(filename);
                            // Size and CRC are set before PutNextEntry so the entry header carries
                            // them; the checksum is reset for each file so values from earlier
                            // entries are not added in.
                            entry.Size = dataAsBin.Length;
                            crc32.Reset();
                            crc32.Update(dataAsBin);
                            entry.Crc = crc32.Value;

                            zipOStream.PutNextEntry(entry);
                            zipOStream.Write(dataAsBin, 0, dataAsBin.Length);
                        }

                        // Finish writes the archive's closing directory after the last entry,
                        // which a reader needs to list the entries.
                        zipOStream.Finish();
                        zipOStream.Close();
                    }
                }
            }
        }

        #endregion interface ICompoundDataProvider from class ACompoundDataProvider override
    }
}
