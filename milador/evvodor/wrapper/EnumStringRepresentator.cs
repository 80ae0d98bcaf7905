/*
 * Wraps any enum value with display text looked up from string resources under the key "enum.<enum
 * type name>.<value>". The lookup also passes Engine.Instance.SafeProductIdOfSelectedDevice. If
 * the lookup yields null or empty text, the value's own ToString is used instead. The text is
 * loaded in the constructor and reloaded whenever CultureLoader.Instance raises PropertyChanged.
 * Equality and hash code follow the wrapped enum, so a wrapper equals another wrapper of the same
 * value and also a bare enum value of the same type.
 */
#region +++++++++++++++ using directives ++++++++++++++++++++++

using System;
using milador.core;
using milador.evvodor.culture;
using milador.evvodor.connection;
using milador.framework;

#endregion

namespace milador.evvodor.wrapper
{
    /// <summary>
    /// provides a wrapper for an enum. 
    /// the wrapper knows how to represent the enum as a string to display to the users.
    /// </summary>
    public class EnumStringRepresentator : PropertyNotificationObject
    {
        private string _stringRepresentation;
        private readonly Enum _enm;
        private const string __prefix = "enum.";

        public EnumStringRepresentator(Enum enm)
        {
            _enm = enm;
            loadStringRepresentationOfSelectedLocale();
            // The subscription is never removed, so every wrapper created keeps reloading its text
            // on each culture change.
            CultureLoader.Instance.PropertyChanged += (a, b) => loadStringRepresentationOfSelectedLocale();
        }

        /// <summary>
        /// delivers the string representation to display in viewz
        /// </summary>
        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        public Enum Enm
        {
            get { return _enm; }
        }

        private void loadStringRepresentationOfSelectedLocale()
        {
            var typeOfEnum = _enm.GetType();
            // For a value Red of an enum type named Color, the key is "enum.Color.Red".
            var loadStringResource = ResourceAccessor.GetStringResource(
                __prefix + typeOfEnum.Name + "." + _enm,
                Engine.Instance.SafeProductIdOfSelectedDevice);

            // The fallback always leaves some text to display, even without a resource entry.
            if (string.IsNullOrEmpty(loadStringResource))
            {
                StringRepresentation = _enm.ToString();
            }
            else
            {
                StringRepresentation = loadStringResource;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // This is an exact type check, so an instance of a subclass skips this branch and
            // falls to the bare-enum comparison below.
            if (obj.GetType() == typeof(EnumStringRepresentator))
            {
                return Equals(Enm, ((EnumStringRepresentator)obj).Enm);
            }

            // Lets a wrapper equal a bare enum value of the same enum type. The reverse call,
            // enum.Equals(wrapper), returns false because Enum.Equals compares types first.
            return obj.GetType() == _enm.GetType() && Enm.Equals(obj);
        }

        public override string ToString()
        {
            return StringRepresentation;
        }

        public override int GetHashCode()
        {
            // Equal wrappers wrap equal enum values, so they also share this hash, as Equals
            // requires.
            return _enm.GetHashCode();
        }
    }
}
