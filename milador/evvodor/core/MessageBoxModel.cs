/*
 * Holds the text for the message box window as a dependency property, built either from a literal
 * string or from a localized resource template filled in with string.Format arguments.
 */
using milador.evvodor.viewTypes;
using System;
using System.Windows;

namespace milador.evvodor.core
{
    public class MessageBoxModel : FrameworkElement
    {

        public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text",
        typeof(string),
        typeof(MessageBoxModel),
        new FrameworkPropertyMetadata());

        public MessageBoxModel(String textresourceKey, String[] parameters)
        {
            // With no key, the first parameter is shown as literal text, and "???" is shown when
            // the parameters or their first entry are null.
            if (null == textresourceKey)
            {
                if (null == parameters || null == parameters[0])
                {
                    Text = "???";
                }
                else
                {
                    Text = parameters[0];
                }
                return;
            }

            String textTemplate = new CultureAwareString(textresourceKey).StringRepresentation;

            // A key with no resource falls back to the key text itself, which still goes through
            // string.Format.
            if (null == textTemplate) textTemplate = textresourceKey;

            if (null != parameters)
            {
                Text = string.Format(textTemplate, parameters);
            }
            else
            {
                Text = textTemplate;
            }
        }

        public MessageBoxModel(String textKey)
            : this(textKey, null)
        {
        }
        
        public string Text
        {
            get { return (string)GetValue(MessageBoxModel.TextProperty); }
            // Turns the two-character sequence backslash plus n from resource text into a real
            // newline before storing it.
            set { SetValue(MessageBoxModel.TextProperty, value.Replace("\\n", "\n")); }
        }
    }
}
