using milador.evvodor.connection;
using milador.framework;

namespace milador.evvodor.wrapper
{
    /// <summary>
    /// Display texts of the wrappers: the resource "prefix.value" (e.g. "mvclass.Temperature"),
    /// tried for the selected device's product first; without a resource the fallback is shown.
    /// </summary>
    internal static class WrapperStringRepresentation
    {
        internal static string Get(string key, string fallback)
        {
            string text = ResourceAccessor.GetStringResource(key, Engine.Instance.SafeProductIdOfSelectedDevice);
            return string.IsNullOrEmpty(text) ? fallback : text;
        }
    }

    public partial class MVClass
    {
        /// <summary>
        /// Resource key of the class name, e.g. "mvclass.Temperature".
        /// </summary>
        public string GetStringResourceKey()
        {
            return __prefix + _commProtmvClass;
        }

        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(GetStringResourceKey(), _commProtmvClass.ToString());
        }
    }

    public partial class MVUnit
    {
        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(__prefix + _code, _code.ToString());
        }
    }

    public partial class PhysOutputType
    {
        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(__prefix + _type, _type.ToString());
            Unit = WrapperStringRepresentation.Get(__prefixunit + _type, string.Empty);
        }
    }

    public partial class TransmitterType
    {
        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(__prefix + _type, _type.ToString());
            Unit = WrapperStringRepresentation.Get(__prefixunit + _type, string.Empty);
        }
    }

    public partial class RelaisActivity
    {
        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(__prefix + _commProtActivity, _commProtActivity.ToString());
        }
    }

    public partial class RelaisMode
    {
        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(__prefix + _commProtRelaisMode, _commProtRelaisMode.ToString());
        }
    }

    public partial class RelaisNormalState
    {
        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(__prefix + _commProtState, _commProtState.ToString());
        }
    }
}
