/*
 * Model for a custom control that shows one image. It keeps the image name given at construction,
 * fixed for the model's lifetime, and an ImageSource that raises change notification when
 * assigned. It hands out a SimpleImageDisplay factory to build its view.
 */
using System.Xml.XPath;
using System.Windows.Media;
using milador.evvodor.controls;
using milador.evvodor.controls.model;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.custom.model
{
    public class SimpleImageDisplayModel : ACustomControlModel
    {
        private ImageSource _image;
        private readonly string _imageName;

        /// <summary>
        /// This model holds nothing that needs releasing, so the override is empty.
        /// </summary>
        protected override void dispose()
        {
            
        }

        public SimpleImageDisplayModel(string imageName, string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            _imageName = imageName;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new SimpleImageDisplay();
        }

        public ImageSource Image
        {
            get { return _image; }
            set
            {
                SetNotifyValue(ref this._image, value);
            }
        }

        public string ImageName { get { return _imageName; } }
    }
}
