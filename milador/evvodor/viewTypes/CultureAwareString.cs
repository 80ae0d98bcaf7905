using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using milador.core;
using milador.evvodor.connection;
using milador.evvodor.culture;
using milador.framework;

namespace milador.evvodor.viewTypes
{
    /// <summary>
    /// Text of a resource key in the selected language. StringRepresentation is looked up again
    /// whenever CultureLoader reports a language change, and optionally written into a property
    /// of another object. A key without a resource shows the key itself.
    /// </summary>
    public class CultureAwareString : PropertyNotificationObject
    {
        /// <summary>
        /// Set while the selected device's product id is read, so that a CultureAwareString
        /// created by Engine itself does not ask Engine again.
        /// </summary>
        [ThreadStatic]
        private static bool _readingProductId;

        private readonly string _key;
        private readonly string _productId;
        private readonly object[] _formatArgs;
        private readonly IList<PropertyNotificationObject> _notificationObjects;
        private readonly object _target;
        private readonly PropertyInfo _targetProperty;
        private string _stringRepresentation;

        public CultureAwareString(string key)
            : this(key, null, null, null, null, null)
        {
        }

        /// <summary>
        /// productId selects the device package whose "productId.key" is tried before "key".
        /// Without it the selected device's product is used.
        /// </summary>
        public CultureAwareString(string key, string productId)
            : this(key, productId, null, null, null, null)
        {
        }

        /// <summary>
        /// The text is a format string whose {0}, {1}, ... are the notificationObjects (as text);
        /// it is rebuilt when one of them raises PropertyChanged.
        /// </summary>
        public CultureAwareString(string key, string productId, IList<PropertyNotificationObject> notificationObjects)
            : this(key, productId, null, notificationObjects, null, null)
        {
        }

        /// <summary>
        /// Also writes the text into the property propertyName of target, now and on every
        /// language change. The caller keeps this object referenced for as long as the updates are
        /// wanted: the language subscription does not keep it alive.
        /// </summary>
        public CultureAwareString(string key, object target, string propertyName, string productId = null)
            : this(key, productId, null, null, target, propertyName)
        {
        }

        private CultureAwareString(string key, string productId, object[] formatArgs,
            IList<PropertyNotificationObject> notificationObjects, object target, string propertyName)
        {
            _key = key;
            _productId = productId;
            _formatArgs = formatArgs;
            _notificationObjects = notificationObjects;
            if (target != null)
            {
                _target = target;
                _targetProperty = findWritableProperty(target.GetType(), propertyName);
                if (_targetProperty == null)
                    throw new ArgumentException("No writable property '" + propertyName + "' on " + target.GetType().Name, "propertyName");
            }

            if (_notificationObjects != null)
            {
                foreach (PropertyNotificationObject notificationObject in _notificationObjects.Where(o => o != null))
                    notificationObject.PropertyChanged += (sender, args) => refresh();
            }
            subscribeToLanguageChanges(this);
            refresh();
        }

        /// <summary>
        /// A text with format arguments, e.g. Create("error.entered.value.below.min", "0") for a
        /// resource "Value below {0}".
        /// </summary>
        public static CultureAwareString Create(string key, params object[] formatArgs)
        {
            return new CultureAwareString(key, null, formatArgs, null, null, null);
        }

        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            private set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        public override string ToString()
        {
            return StringRepresentation;
        }

        private void refresh()
        {
            string text = ResourceAccessor.GetStringResource(_key, _productId ?? selectedProductId()) ?? _key;

            object[] args = _notificationObjects != null ? _notificationObjects.Cast<object>().ToArray() : _formatArgs;
            if (text != null && args != null && args.Length > 0)
            {
                try
                {
                    text = string.Format(text, args);
                }
                catch (FormatException)
                {
                    // A resource with more placeholders than arguments is shown unformatted.
                }
            }

            StringRepresentation = text;

            if (_target != null)
            {
                object value = _targetProperty.PropertyType == typeof(CultureAwareString) ? (object)this : text;
                _targetProperty.SetValue(_target, value, null);
            }
        }

        /// <summary>
        /// Product id of the selected device, or null when there is none or Engine is not usable.
        /// </summary>
        private static string selectedProductId()
        {
            if (_readingProductId)
                return null;
            _readingProductId = true;
            try
            {
                return Engine.Instance.SafeProductIdOfSelectedDevice;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                _readingProductId = false;
            }
        }

        /// <summary>
        /// The most derived writable property of that name, so that a property hidden with "new"
        /// does not make the lookup ambiguous.
        /// </summary>
        private static PropertyInfo findWritableProperty(Type type, string propertyName)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(propertyName, flags);
                if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
                    return property;
            }
            return null;
        }

        /// <summary>
        /// Subscribes through a weak reference: CultureLoader lives for the whole process and must
        /// not keep every string alive. The handler removes itself once the string is collected.
        /// Without a CultureLoader (no culture folder) the text stays as first looked up.
        /// </summary>
        private static void subscribeToLanguageChanges(CultureAwareString cas)
        {
            CultureLoader loader;
            try
            {
                loader = CultureLoader.Instance;
            }
            catch (Exception)
            {
                return;
            }

            WeakReference<CultureAwareString> weak = new WeakReference<CultureAwareString>(cas);
            PropertyChangedEventHandler handler = null;
            handler = (sender, args) =>
            {
                CultureAwareString target;
                if (weak.TryGetTarget(out target))
                    target.refresh();
                else
                    loader.PropertyChanged -= handler;
            };
            loader.PropertyChanged += handler;
        }
    }
}
