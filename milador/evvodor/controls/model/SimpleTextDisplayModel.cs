using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// A text (SimpleTextDisplayControl). The factory sets TextContent from the Content_strid
    /// attribute, with the live values of the Parameter_n attributes formatted into it.
    /// </summary>
    public class SimpleTextDisplayModel : ACustomControlModel
    {
        private CultureAwareString _textContent;

        public SimpleTextDisplayModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
        }

        public CultureAwareString TextContent
        {
            get { return _textContent; }
            set { SetNotifyValue(ref _textContent, value, "TextContent"); }
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new SimpleTextDisplay();
        }
    }
}
