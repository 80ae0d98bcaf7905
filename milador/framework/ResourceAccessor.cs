using System.Windows;

namespace milador.framework
{
    /// <summary>
    /// Reads string resources from the application resources, where the culture loader merges the
    /// language dictionaries. Keys of a device package are stored as "&lt;ProductId&gt;.key".
    /// </summary>
    public static class ResourceAccessor
    {
        /// <summary>
        /// Returns the text of "productId.key" if that exists, else of "key"; null when neither is
        /// a string resource or there is no application.
        /// </summary>
        public static string GetStringResource(string key, string productId)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            Application app = Application.Current;
            if (app == null)
                return null;

            ResourceDictionary resources = app.Resources;
            object value = null;
            if (!string.IsNullOrEmpty(productId))
                value = resources[productId + "." + key];
            if (value == null)
                value = resources[key];
            return value as string;
        }
    }
}
