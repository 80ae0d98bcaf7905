/*
 * Loads a firmware package from disk into a FirmwareUpdateDefinition and picks the packages that
 * fit a hardware code. CreateFromFile either unpacks the first entry of an .efx archive, through a
 * zip library loaded by reflection, or reads any other file directly. It then parses a
 * little-endian binary layout: a header with hardware codes, version and optional release notes, a
 * run of typed blocks closed by an end marker, and a trailing CRC16 Modbus checksum. A format
 * error yields null rather than an exception. GetSuitableFirmwareUpdateDefinitions then filters
 * parsed definitions by hardware code and minimum version and orders them newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaviTra.CRC;

namespace QuaviTra.CommProt
{
    public class FirmwareUpdateDefinition
    {
        public enum BlockType
        {
            Invalid = 0,
            BootloaderCommand = 40, // 0x28
            MemoryContent = 50,     // 0x32
            ProgressInformation = 100, // 0x64
            /// <summary>
            /// SerialNumbers, EEProm and Flash are aliases sharing 40, 50 and 100, so a block with
            /// type byte 50 is both MemoryContent and EEProm.
            /// </summary>
            SerialNumbers = BootloaderCommand,
            EEProm = MemoryContent,
            Flash = ProgressInformation,
        }

        public class BlockData
        {
            public BlockType BlockType { get; set; }
            public byte MemoryId { get; set; }
            public uint StartAddress { get; set; }
            /// <summary>
            /// Null when the block carried no payload bytes, because CreateFromFile allocates the
            /// array only for a non-zero count.
            /// </summary>
            public byte[] Data { get; set; }
        }

        /// <summary>
        /// CreateFromFile fills this with each 16-bit hardware code as a decimal string, which is
        /// the form GetSuitableFirmwareUpdateDefinitions matches against.
        /// </summary>
        public IList<string> SuitableForHWCodes { get; set; }
        public string FirmwareVersionToDisplay { get; set; }
        /// <summary>
        /// This numeric form of the version drives filtering, ordering, equality and hashing; the
        /// display string is never compared.
        /// </summary>
        public uint FirmwareVersionCoded { get; set; }
        public string ReleaseNotes { get; set; }
        public IList<BlockData> DataBlocks { get; set; }


        public FirmwareUpdateDefinition()
        {
            SuitableForHWCodes = new List<string>();
            DataBlocks = new List<BlockData>();
        }

        public override string ToString()
        {
            return "Version " + FirmwareVersionToDisplay;
        }

        public override bool Equals(object obj)
        {
            if (obj is FirmwareUpdateDefinition)
            {
                FirmwareUpdateDefinition other = (FirmwareUpdateDefinition)obj;
                // Two definitions are equal when their hardware-code lists have the same length,
                // every code of the other appears in this one, and the coded versions match.
                // Release notes and data blocks are ignored.
                return other.SuitableForHWCodes.Count == SuitableForHWCodes.Count &&
                       other.SuitableForHWCodes.Except(SuitableForHWCodes).Count() == 0 &&
                       object.Equals(other.FirmwareVersionCoded, FirmwareVersionCoded);
            }
            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 13;
                // Only the coded version feeds the hash, so definitions that Equals treats as
                // equal always hash alike.
                hash = (hash * 7) + FirmwareVersionCoded.GetHashCode();
                return hash;
            }
        }


        public static IList<FirmwareUpdateDefinition> GetSuitableFirmwareUpdateDefinitions(string hwCode, IList<FirmwareUpdateDefinition> availableDefs, uint onlyFwVersionsAbove = 0u)
        {
            IList<FirmwareUpdateDefinition> list = new List<FirmwareUpdateDefinition>();
            // A null candidate list yields an empty list rather than null.
            if (availableDefs != null)
            {
                // Example: with coded versions 5, 9 and 7 all listing the hardware code and
                // onlyFwVersionsAbove 6, the 5 is dropped because the test is strictly greater,
                // and the result is 9 then 7.
                foreach (FirmwareUpdateDefinition fud in availableDefs)
                {
                    // Consider firmware versions above the given value
                    if (fud.SuitableForHWCodes.Contains(hwCode) &&
                        fud.FirmwareVersionCoded > onlyFwVersionsAbove)
                    {
                        list.Add(fud);
                    }
                }
            }
            // the biggest version first
            return list.OrderByDescending(a => a.FirmwareVersionCoded).ToList();
        }


        /// <summary>
        /// Extracts the data blocks from an ee firmware file (efx or fw).
        /// </summary>
        public static FirmwareUpdateDefinition CreateFromFile(string filename, string hwCode = "")
        {
            // A missing file returns null before anything is read.
            if (!File.Exists(filename))
            {
                return null;
            }

            try
            {
                byte[] source = null;
                uint sourceLen = 0;
                // The extension check ignores case, so ".EFX" is also treated as an archive; every
                // other extension is read as raw bytes.
                if (filename.ToLower().EndsWith(".efx"))
                {
                    try
                    {
                        // Use reflection to load external ICSharpCode.SharpZipLib.dll
                        string execPath = AppDomain.CurrentDomain.BaseDirectory;
                        execPath = Path.Combine(execPath, "ICSharpCode.SharpZipLib.dll");
                        // If the zip library is not beside the executable, or it has no
                        // ZipInputStream type, source stays null and no definition is returned.
                        if (File.Exists(execPath))
                        {
                            var zipAssembly = System.Reflection.Assembly.LoadFrom(execPath);
                            var zisType = zipAssembly.GetTypes()
                                           .Where(t => t.Namespace == "ICSharpCode.SharpZipLib.Zip" && t.Name.Equals("ZipInputStream"))
                                           .FirstOrDefault();
                            if (null != zisType)
                            {
                                using (FileStream fsRead = File.OpenRead(filename))
                                {
                                    // The stream, its Password property and the GetNextEntry,
                                    // Read, Close and Dispose calls are all reached by reflection.
                                    // A library whose members differ makes a call throw, the
                                    // surrounding catch swallows it, and source keeps whatever
                                    // value it had.
                                    var zis = Activator.CreateInstance(zisType, fsRead);
                                    var pi = zisType.GetProperty("Password");
                                    pi.SetValue(zis, "<EFX_ARCHIVE_PASSWORD>", null);
                                    // Only the first entry of the archive is read. A null entry,
                                    // as from an empty archive, leaves source null.
                                    object objResultEntry = zisType.InvokeMember("GetNextEntry", System.Reflection.BindingFlags.InvokeMethod, null, zis, null);
                                    if (null != objResultEntry)
                                    {
                                        // Maximum file length will be ~25kB
                                        using (MemoryStream msWrite = new MemoryStream())
                                        {
                                            int count = 8192;
                                            int size = count;
                                            byte[] data = new byte[size];
                                            while (true)
                                            {
                                                // Copies the entry in 8192-byte chunks until Read
                                                // returns zero, so the whole entry ends up in
                                                // msWrite whatever its size.
                                                count = (int)zisType.InvokeMember("Read", System.Reflection.BindingFlags.InvokeMethod, null, zis, new object[] { data, 0, data.Length });
                                                if (count > 0)
                                                {
                                                    msWrite.Write(data, 0, count);
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                            msWrite.Position = 0;
                                            source = msWrite.ToArray();
                                        }
                                    }
                                    zisType.InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, zis, null);
                                    zisType.InvokeMember("Dispose", System.Reflection.BindingFlags.InvokeMethod, null, zis, null);
                                    fsRead.Close();
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    source = File.ReadAllBytes(filename);
                }
                sourceLen = (uint)source.Count();
                // 16 bytes is the smallest layout the parser accepts: 4 magic, 1 format, 1 code
                // count, 2 for one hardware code, 3 version, 2 header length, 1 end marker and 2
                // CRC.
                if (null == source || sourceLen < 16)
                {
                    return null;
                }

                // index advances through source as each field is consumed, and every later bounds
                // check and the CRC length depend on it.
                uint index = 0;
                // 4 bytes with string "EEFW"
                if (0x45 != source[index++] || // E
                    0x45 != source[index++] || // E
                    0x46 != source[index++] || // F
                    0x57 != source[index++])   // W
                {
                    return null;
                }

                // 1 byte header format value
                if (1 != source[index++])
                {
                    return null;
                }
                
                // 1 byte HW Codes count
                byte hwcCount = source[index++];
                // Between 1 and 64 hardware codes are accepted; a count of zero or more than 64
                // rejects the file.
                if (hwcCount == 0 || hwcCount > 64)
                {
                    return null;
                }
                FirmwareUpdateDefinition fwDef = new FirmwareUpdateDefinition();
                for (int i = 0; i < hwcCount; i++)
                {
                    // Each code is two bytes, low byte first. Bytes 0x34 then 0x12 give 0x1234,
                    // which is stored as the string "4660".
                    ushort hwc = (ushort)(source[index++] + source[index++] * 256);
                    fwDef.SuitableForHWCodes.Add(hwc.ToString());
                }

                // fw ver major, minor, build
                byte fwMajor = source[index++];
                byte fwMinor = source[index++];
                byte fwBuild = source[index++];
                fwDef.FirmwareVersionToDisplay = string.Format("{0}.{1}.{2}", fwMajor, fwMinor, fwBuild);
                // The same three bytes give both the display form, for example 2, 10, 5 as
                // "2.10.5", and the coded value from Device.BuildFirmwareVersionCoded that later
                // sorting and comparison use.
                fwDef.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded(fwMajor, fwMinor, fwBuild);

                // Header length in bytes
                // >= 2: Release notes text length
                //  Last in header: release notes text (UTF-16, no NT)
                ushort headerLen = (ushort)(source[index++] + source[index++] * 256);
                // countRemaining counts the header bytes not yet consumed, so unknown trailing
                // header fields can be skipped. A headerLen of 0 or 1 skips that many bytes and
                // reads no release notes.
                ushort countRemaining = headerLen;
                if (headerLen >= 2)
                {
                    // Do not read beyond source length
                    if ((index + headerLen) >= sourceLen)
                    {
                        return null;
                    }
                    // 2 bytes release notes  text length
                    ushort releaseNotesLen = (ushort)(source[index++] + source[index++] * 256);
                    countRemaining -= 2;
                    if (releaseNotesLen > 0)
                    {
                        // Do not read beyond source length
                        if ((index + releaseNotesLen) >= sourceLen)
                        {
                            return null;
                        }

                        // Example: with headerLen 10 and releaseNotesLen 6, six bytes become the
                        // notes, countRemaining goes 10, 8, 2, and the last two header bytes are
                        // skipped unread.
                        fwDef.ReleaseNotes = StringHelper.ExtractStringContent(source, (int)index, releaseNotesLen);
                        index += releaseNotesLen;
                        countRemaining -= releaseNotesLen;
                    }
                }
                // Skip remaining header bytes
                if (countRemaining > 0)
                {
                    index += countRemaining;
                }

                bool bEndFlag = false;
                // Blocks are read until an end marker or until the data runs out. Running out
                // without a marker leaves no room for the CRC, so the length check after the loop
                // rejects the file.
                while (!bEndFlag && index < sourceLen)
                {
                    uint countBytes = 0;
                    byte[] data = null;

                    byte bType = source[index++];
                    switch ((BlockType)bType)
                    {
                        case BlockType.Invalid:
                        // Type byte 0 or 0x5A ends the block list. The marker byte has already
                        // been consumed, so index now points at the CRC.
                        case (BlockType)90: // 0x5A
                            bEndFlag = true;
                            break;
                        case BlockType.ProgressInformation:
                            // Initial progress value
                            // Do not read beyond source length
                            if ((index + 2) >= sourceLen)
                            {
                                return null;
                            }
                            // A progress block has a fixed two-byte payload and no length field.
                            countBytes = 2;
                            data = new byte[countBytes];
                            Array.Copy(source, index, data, 0, countBytes);
                            index += countBytes;
                            BlockData bdProgress = new BlockData()
                            {
                                BlockType = BlockType.ProgressInformation,
                                Data = data
                            };
                            fwDef.DataBlocks.Add(bdProgress);
                            break;
                        case BlockType.BootloaderCommand:
                            // 28
                            // 2 bytes count of following bytes
                            // n bytes: data block of FlashAPI
                            // Do not read beyond source length
                            if ((index + 2) >= sourceLen)
                            {
                                return null;
                            }
                            // The payload length is a two-byte little-endian count that directly
                            // follows the type byte.
                            countBytes = (ushort)(source[index++] + source[index++] * 256);
                            // Do not read beyond source length
                            if ((index + countBytes) >= sourceLen)
                            {
                                return null;
                            }
                            // A zero count still adds a block, with Data left null.
                            if (countBytes > 0)
                            {
                                data = new byte[countBytes];
                                Array.Copy(source, index, data, 0, countBytes);
                            }
                            index += countBytes;
                            BlockData bdBootCmd = new BlockData()
                            {
                                BlockType = BlockType.BootloaderCommand,
                                Data = data
                            };
                            fwDef.DataBlocks.Add(bdBootCmd);
                            break;
                        case BlockType.MemoryContent:
                            // 32
                            // 1 byte flash memory id (32 - 37)
                            // 4 bytes start address
                            // 4 bytes count of following bytes
                            // n bytes: flash memory fileblock (defined by FlashAPI)
                            // Do not read beyond source length
                            if ((index + 9) >= sourceLen)
                            {
                                return null;
                            }
                            // A memory id, a four-byte little-endian start address and a four-byte
                            // count come before the payload. For example, address bytes 00 10 00
                            // 08 give 0x08001000.
                            byte bFlashMemoryId = source[index++];
                            uint uStartAddress = (uint)source[index++] +
                                                (uint)source[index++] * 256 +
                                                (uint)source[index++] * 65536 +
                                                (uint)source[index++] * 16777216;
                            countBytes = (uint)source[index++] +
                                        (uint)source[index++] * 256 +
                                        (uint)source[index++] * 65536 +
                                        (uint)source[index++] * 16777216;
                            // Do not read beyond source length
                            if ((index + countBytes) >= sourceLen)
                            {
                                return null;
                            }
                            if (countBytes > 0)
                            {
                                data = new byte[countBytes];
                                Array.Copy(source, index, data, 0, countBytes);
                            }
                            index += countBytes;
                            BlockData bdMemoryContent = new BlockData()
                            {
                                BlockType = BlockType.MemoryContent,
                                MemoryId = bFlashMemoryId,
                                StartAddress = uStartAddress,
                                Data = data
                            };
                            fwDef.DataBlocks.Add(bdMemoryContent);
                            break;
                        default: // undefined block
                            // An unknown type byte rejects the whole file, since the length of
                            // that block cannot be determined.
                            return null;
                    }
                }
                
                // At least the crc check sum must remain
                if ((index + 2) != sourceLen)
                {
                    return null;
                }

                // The checksum covers every byte from the magic through the end marker, and the
                // stored value follows low byte first. A mismatch rejects the file.
                ushort crc_cal = CRC16_Modbus.GetCRC16(source, (int)index);
                ushort crc_read = (ushort)(source[index++] + source[index++] * 256);
                // Do not calculate crc for data beyond here, else the result
                // is always 0.
                if (crc_cal != crc_read)
                {
                    return null;
                }

                return fwDef;
            }
            catch
            {
            }
            // Exceptions anywhere in parsing, including reading the file, are swallowed and
            // reported as null.
            return null;
        }
    }
}
