/*
 * Lazily loads six customer logo and background images from the same logo.bcf compound file that
 * AppModel uses. The first Instance access reads the file once. Each image is decoded as PNG and
 * frozen, and any image that is missing, empty or undecodable is exposed as null. LogoHeader binds
 * to these properties.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using milador.evvodor.core;
using milador.evvodor.loaddata.fileloaders;

namespace milador.evvodor.logo
{
    public class ImageProvider
    {
        /// <summary>
        /// The file path is the common documents folder, then the OEM base path, then
        /// data/logo.bcf.
        /// </summary>
        private const string _directory_data = "data";
        private const string _zipfilename = "logo.bcf";

        private static readonly object _lock_instance = new object();
        private static ImageProvider _instance;

        private readonly ImageSource _logoLeft;
        private readonly ImageSource _logoStretch;
        private readonly ImageSource _logoRight;
        private readonly ImageSource _backgroundLeft;
        private readonly ImageSource _backgroundStretch;
        private readonly ImageSource _backgroundRight;

        public static ImageProvider Instance
        {
            get
            {
                // Creation happens under the lock, so concurrent first calls build one instance.
                // If the constructor throws, _instance stays null and the next access retries.
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new ImageProvider();
                    }
                }
                return _instance;
            }
        }

        private ImageProvider()
        {
            string oemBasePath = OEMHelper.GetBasePathRelativeToCommonDocs();
            FileInfo fileInfo = new FileInfo(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), oemBasePath, _directory_data, _zipfilename));
            // Find Customer/Language-matching file. If empty, no data are loaded.
            ZipCompoundDataProvider zcdp = new ZipCompoundDataProvider();
            zcdp.LoadFromCustomerData(fileInfo);

            _logoLeft = getSourceByName(zcdp, "left.png");
            _logoStretch = getSourceByName(zcdp, "stretch.png");
            _logoRight = getSourceByName(zcdp, "right.png");
            _backgroundLeft = getSourceByName(zcdp, "backgroundleft.png");
            _backgroundStretch = getSourceByName(zcdp, "backgroundstretch.png");
            _backgroundRight = getSourceByName(zcdp, "backgroundright.png");
        }

        /// <summary>
        /// Decodes only the first PNG frame. Every failure path returns null rather than throwing,
        /// so one bad image leaves the others loaded.
        /// </summary>
        private static ImageSource getSourceByName(ACompoundDataProvider zcdp, string filename)
        {
            byte[] buffer = zcdp.DataByName(filename);

            if (buffer == null || buffer.Length == 0)
            {
                return null;
            }

            try
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    // OnLoad decodes the pixels before the stream is disposed at the end of the
                    // using block.
                    BitmapDecoder bmpSource = new PngBitmapDecoder(
                        ms,
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);
                    BitmapFrame output = bmpSource.Frames[0];
                    // Freezing makes the frame read-only and usable from threads other than the
                    // one that decoded it.
                    output.Freeze();
                    return output;
                }
            }
            catch { return null; }
        }

        public ImageSource LogoLeft
        {
            get { return _logoLeft; }
        }
        public ImageSource LogoStretch
        {
            get { return _logoStretch; }
        }
        public ImageSource LogoRight
        {
            get { return _logoRight; }

        }

        public ImageSource BackgroundLeft
        {
            get { return _backgroundLeft; }
        }
        public ImageSource BackgroundStretch
        {
            get { return _backgroundStretch; }

        }
        public ImageSource BackgroundRight
        {
            get { return _backgroundRight; }
        }
    }
}
