using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using QuaviTra.DataTypeConverter;

namespace QuaviTra
{
    /// <summary>
    /// Reading helpers for XPathNavigator (device configuration XML). They can be called as
    /// extension methods or statically (XmlExtension.GetAttributeAsInt32(navi, ...)).
    /// An xpath argument selects the node to read from; null or "" means the navigator's own node.
    /// A missing node, a missing attribute or an unparsable value gives the default value.
    /// </summary>
    public static class XmlExtension
    {
        #region navigation

        /// <summary>
        /// Returns a navigator on the first node selected by xpath; null or "" returns a copy of
        /// navi. An xpath starting with "//" is first tried below navi's own node and then in the
        /// whole document. When nothing is selected (or navi is null) the result is a navigator
        /// on an empty document, so attribute reads give "" and child selections are empty; the
        /// result is never null.
        /// </summary>
        public static XPathNavigator AdjustNaviIfNeeded(this XPathNavigator navi, string xpath)
        {
            XPathNavigator node = SelectNode(navi, xpath);
            return node != null ? node.Clone() : CreateEmptyNavigator();
        }

        /// <summary>Counts the child elements with the given local name and namespace URI; null when navi is null.</summary>
        public static int? GetChildCount(this XPathNavigator navi, string name, string ns)
        {
            if (navi == null)
            {
                return null;
            }
            int count = 0;
            XPathNodeIterator children = navi.SelectChildren(name ?? string.Empty, ns ?? string.Empty);
            while (children.MoveNext())
            {
                count++;
            }
            return count;
        }

        #endregion

        #region string

        /// <summary>Attribute value of the navigator's node; null when the attribute is missing.</summary>
        public static string GetAttributeAsString(this XPathNavigator navi, string attr)
        {
            return GetAttributeAsString(navi, attr, null, null);
        }

        /// <summary>Attribute value of the node selected by xpath; defaultValue when the node or attribute is missing.</summary>
        public static string GetAttributeAsString(this XPathNavigator navi, string attr, string xpath, string defaultValue)
        {
            string text;
            return TryGetAttribute(navi, attr, xpath, out text) ? text : defaultValue;
        }

        #endregion

        #region bool

        /// <summary>Attribute of the navigator's node as flag ("true"/"false", "1"/"0", "yes"/"no", "on"/"off").</summary>
        public static bool GetAttributeAsBool(this XPathNavigator navi, string attr, bool defaultValue = false)
        {
            return GetAttributeAsBool(navi, attr, null, defaultValue);
        }

        /// <summary>Attribute of the node selected by xpath as flag; defaultValue when missing or not a flag.</summary>
        public static bool GetAttributeAsBool(this XPathNavigator navi, string attr, string xpath, bool defaultValue)
        {
            string text;
            return TryGetAttribute(navi, attr, xpath, out text) ? text.ToBool(defaultValue) : defaultValue;
        }

        #endregion

        #region numbers

        /// <summary>Attribute of the navigator's node as Int32 (decimal or "0x" hex); null when missing or invalid.</summary>
        public static int? GetAttributeAsInt32(this XPathNavigator navi, string attr)
        {
            string text;
            int value;
            if (TryGetAttribute(navi, attr, null, out text)
                && NumberText.TryParseInteger<int>(text, null, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>Attribute of the navigator's node as Int32 (decimal or "0x" hex); defaultValue when missing or invalid.</summary>
        public static int GetAttributeAsInt32(this XPathNavigator navi, string attr, int defaultValue)
        {
            return GetAttributeAsInt32(navi, attr, null, defaultValue);
        }

        /// <summary>Attribute of the node selected by xpath as Int32 (decimal or "0x" hex); defaultValue when missing or invalid.</summary>
        public static int GetAttributeAsInt32(this XPathNavigator navi, string attr, string xpath, int defaultValue)
        {
            string text;
            int value;
            if (TryGetAttribute(navi, attr, xpath, out text)
                && NumberText.TryParseInteger<int>(text, null, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>Attribute of the node selected by xpath as UInt32 (decimal or "0x" hex); defaultValue when missing or invalid.</summary>
        public static uint GetAttributeAsUInt32(this XPathNavigator navi, string attr, string xpath, uint defaultValue)
        {
            string text;
            uint value;
            if (TryGetAttribute(navi, attr, xpath, out text)
                && NumberText.TryParseInteger<uint>(text, null, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Attribute of the navigator's node as double; invariantCulture selects the decimal point
        /// instead of the current culture's separator. null when missing or invalid.
        /// </summary>
        public static double? GetAttributeAsDouble(this XPathNavigator navi, string attr, bool invariantCulture)
        {
            string text;
            double value;
            IFormatProvider provider = invariantCulture ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            if (TryGetAttribute(navi, attr, null, out text)
                && double.TryParse(text.Trim(), NumberStyles.Float, provider, out value))
            {
                return value;
            }
            return null;
        }

        #endregion

        #region enums

        /// <summary>
        /// Attribute of the navigator's node as enum member name (exact case preferred, else
        /// case-insensitive). False, with value = default(T), when missing or not a member.
        /// </summary>
        public static bool GetAttributeAsEnum<T>(this XPathNavigator navi, string attr, out T value)
            where T : struct, Enum
        {
            string text;
            value = default(T);
            return TryGetAttribute(navi, attr, null, out text) && TryParseEnum(text, out value);
        }

        /// <summary>
        /// Attribute of the navigator's node as comma-separated list of enum member names. The
        /// list (never null) holds the entries that parse, in order; the result is true when the
        /// attribute exists and every entry parsed.
        /// </summary>
        public static bool GetAttributeAsEnumList<T>(this XPathNavigator navi, string attr, out List<T> values)
            where T : struct, Enum
        {
            List<string> texts;
            return GetAttributeAsEnumList(navi, attr, out values, out texts);
        }

        /// <summary>
        /// Like GetAttributeAsEnumList, and also returns the trimmed text of each parsed entry
        /// (texts[i] belongs to values[i]).
        /// </summary>
        public static bool GetAttributeAsEnumList<T>(this XPathNavigator navi, string attr, out List<T> values, out List<string> texts)
            where T : struct, Enum
        {
            values = new List<T>();
            texts = new List<string>();
            string text;
            if (!TryGetAttribute(navi, attr, null, out text) || string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            bool allParsed = true;
            foreach (string part in text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = part.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                T value;
                if (TryParseEnum(entry, out value))
                {
                    values.Add(value);
                    texts.Add(entry);
                }
                else
                {
                    allParsed = false;
                }
            }
            return allParsed;
        }

        #endregion

        #region helpers

        /// <summary>Node selected by xpath (navi itself for null or ""), or null.</summary>
        private static XPathNavigator SelectNode(XPathNavigator navi, string xpath)
        {
            if (navi == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(xpath))
            {
                return navi;
            }
            if (navi.NodeType != XPathNodeType.Root && xpath.StartsWith("//", StringComparison.Ordinal))
            {
                XPathNavigator below = navi.SelectSingleNode("." + xpath);
                if (below != null)
                {
                    return below;
                }
            }
            return navi.SelectSingleNode(xpath);
        }

        /// <summary>Value of attr on the node selected by xpath; false when the node or the attribute is missing.</summary>
        private static bool TryGetAttribute(XPathNavigator navi, string attr, string xpath, out string text)
        {
            text = null;
            XPathNavigator node = SelectNode(navi, xpath);
            if (node == null || string.IsNullOrEmpty(attr))
            {
                return false;
            }
            XPathNavigator a = node.Clone();
            if (!a.MoveToAttribute(attr, string.Empty))
            {
                return false;
            }
            text = a.Value;
            return true;
        }

        private static bool TryParseEnum<T>(string text, out T value)
            where T : struct, Enum
        {
            value = default(T);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string name = text.Trim();
            // Enum.TryParse would also combine "A, B"; a single member is expected here.
            if (name.IndexOf(',') >= 0)
            {
                return false;
            }
            if (!Enum.TryParse(name, false, out value) && !Enum.TryParse(name, true, out value))
            {
                return false;
            }
            // Enum.TryParse also takes numbers; accept them only for defined members.
            if ((char.IsDigit(name[0]) || name[0] == '-' || name[0] == '+') && !Enum.IsDefined(typeof(T), value))
            {
                value = default(T);
                return false;
            }
            return true;
        }

        private static XPathNavigator CreateEmptyNavigator()
        {
            return new XmlDocument().CreateNavigator();
        }

        #endregion
    }
}
