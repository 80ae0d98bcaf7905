using System;
using System.Linq;
using System.Reflection;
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

        /// <summary>
        /// The first declared name of an enum value. The measurand enums give one value several
        /// names, and ToString may pick any of them, so resource keys use this one.
        /// </summary>
        internal static string Name(Enum value)
        {
            FieldInfo field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.GetValue(null).Equals(value));
            return field != null ? field.Name : value.ToString();
        }
    }

    public partial class MVClass
    {
        /// <summary>
        /// Resource key of the class name, e.g. "mvclass.Temperature".
        /// </summary>
        public string GetStringResourceKey()
        {
            return __prefix + WrapperStringRepresentation.Name(_commProtmvClass);
        }

        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(GetStringResourceKey(), WrapperStringRepresentation.Name(_commProtmvClass));
        }
    }

    public partial class MVUnit
    {
        private void loadStringRepresentationOfSelectedLocale()
        {
            StringRepresentation = WrapperStringRepresentation.Get(__prefix + WrapperStringRepresentation.Name(_code), WrapperStringRepresentation.Name(_code));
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
