/*
 * Builds the model and view for an image display from a configuration XML element. The element's
 * Image attribute names an image whose bytes come from ConfigLoader for the model's device
 * configuration. The bytes are tried as JPEG, then PNG, then GIF, then icon, and the first format
 * that decodes becomes the model's Image. createControl supplies the matching view.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.XPath;
using milador.evvodor.controls.custom.model;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using milador.evvodor.core;
using milador.evvodor.loaddata.fileloaders;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class SimpleImageDisplay : ACustomControlFactory
    {
        private const string _attribute_imagename = "Image";

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi,
            XPathNavigator rootNavigator)
        {
            SimpleImageDisplayModel simpleImageDisplayModel =
                new SimpleImageDisplayModel(stdnavi.GetAttribute(_attribute_imagename, string.Empty), GetName(stdnavi),
                    GetBaseVisibility(stdnavi));

            loadImage(simpleImageDisplayModel);

            return simpleImageDisplayModel;
        }

        /// <summary>
        /// Leaves Image untouched when the configuration has no data for that name. Otherwise Image
        /// ends up null if no decoder accepts the bytes.
        /// </summary>
        private static void loadImage(SimpleImageDisplayModel model)
        {
            byte[] data = ConfigLoader.Instance.ImageDataByName(model.Device.Configuration.ConfigInfo, model.ImageName);

            if (data == null)
                return;

            model.Image = null;

            // Every decoder reads this one stream; BitmapCacheOption.OnLoad decodes the frame
            // fully before the using block disposes the stream.
            using (MemoryStream stream = new MemoryStream(data))
            {
                if (model.Image == null)
                {
                    try
                    {
                        BitmapFrame frame = new JpegBitmapDecoder(stream, BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad).Frames[0];
                        // Freezing makes the frame read-only and usable from threads other than
                        // the one that decoded it.
                        frame.Freeze();
                        model.Image = frame;
                    }
                    catch
                    {
                    }
                }

                // Reached with a null Image only when JPEG decoding failed; each later block
                // repeats the pattern with the next decoder, and a failure in any of them is
                // swallowed.
                if (model.Image == null)
                {
                    try
                    {
                        BitmapFrame frame = new PngBitmapDecoder(stream, BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad).Frames[0];
                        frame.Freeze();
                        model.Image = frame;
                    }
                    catch
                    {
                    }
                }

                if (model.Image == null)
                {
                    try
                    {
                        BitmapFrame frame = new GifBitmapDecoder(stream, BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad).Frames[0];
                        frame.Freeze();
                        model.Image = frame;
                    }
                    catch
                    {
                    }
                }

                if (model.Image == null)
                {
                    try
                    {
                        BitmapFrame frame = new IconBitmapDecoder(stream, BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad).Frames[0];
                        frame.Freeze();
                        model.Image = frame;
                    }
                    catch
                    {
                    }
                }
            }
        }

        protected override UserControl createControl()
        {
            return new SimpleImageDisplayControl();
        }
    }
}
