using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace milador.core
{
    /// <summary>
    /// Adds validation to PropertyNotificationObject: derived classes override getError, which
    /// returns null for a valid property or the error (a string or a CultureAwareString).
    /// Bindings with ValidatesOnDataErrors see it through IDataErrorInfo.
    /// </summary>
    public class PropertyNotificationValidationObject : PropertyNotificationObject, IDataErrorInfo
    {
        /// <summary>
        /// Names of the public properties declared below this class, per type, computed once.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, string[]> _validatedProperties =
            new ConcurrentDictionary<Type, string[]>();

        /// <summary>
        /// Returns the error of the property columnName, or null when it is valid.
        /// </summary>
        protected virtual object getError(string columnName)
        {
            return null;
        }

        /// <summary>
        /// True when getError reports an error for any public property of the object, whether or
        /// not a view is bound to it.
        /// </summary>
        public bool HasErrors
        {
            get { return validatedProperties(GetType()).Any(name => getError(name) != null); }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                object error = getError(columnName);
                return error == null ? null : error.ToString();
            }
        }

        /// <summary>
        /// The first error of the object, or null.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get
            {
                object error = validatedProperties(GetType()).Select(getError).FirstOrDefault(e => e != null);
                return error == null ? null : error.ToString();
            }
        }

        private static string[] validatedProperties(Type type)
        {
            return _validatedProperties.GetOrAdd(type, t => t
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0
                            && p.DeclaringType != typeof(PropertyNotificationValidationObject)
                            && typeof(PropertyNotificationValidationObject).IsAssignableFrom(p.DeclaringType))
                .Select(p => p.Name)
                .Distinct()
                .ToArray());
        }
    }
}
