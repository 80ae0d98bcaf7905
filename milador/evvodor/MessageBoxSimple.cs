/*
 * Shows modal WPF message boxes captioned with the application name, with an exclamation, hand or
 * asterisk icon depending on the method. A message beginning with "#CAW:" is treated as a
 * translation key: the five-character prefix is cut off and the rest is resolved through
 * CultureAwareString, so "#CAW:foo.bar" looks up "foo.bar". ShowWarnYNC builds a question with an
 * appended confirmation line and hands it to ShowWarn with Yes/No/Cancel buttons. YesNo and
 * YesNoCancel boxes default to No, and all others default to OK.
 */
using System.Windows;
using milador.evvodor.core;
using milador.evvodor.viewTypes;
using MessageBox = System.Windows.MessageBox;

namespace milador.evvodor {
    public static class MessageBoxSimple {
        /// <summary>
        /// The suffix defaults to a translation key. Passing null or empty skips the suffix, and
        /// the message is then left untranslated here for ShowWarn to resolve.
        /// </summary>
        public static MessageBoxResult ShowWarnYNC(string message, string areYouSureSuffix = "#CAW:question.are.you.sure") {
            if (!string.IsNullOrEmpty(areYouSureSuffix)) {
                if (areYouSureSuffix.StartsWith("#CAW:"))
                    areYouSureSuffix = new CultureAwareString(areYouSureSuffix.Substring(5)).StringRepresentation;
                if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:"))
                    message = new CultureAwareString(message.Substring(5)).StringRepresentation;
                // A blank line separates the message from the suffix. A null message concatenates
                // as empty, which leaves only the suffix.
                message = message + "\n\n" + areYouSureSuffix;
            }
            return ShowWarn(message, MessageBoxButton.YesNoCancel);
        }
        public static MessageBoxResult ShowWarn(string message, MessageBoxButton buttons = MessageBoxButton.OK) {
            if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:")) message = new CultureAwareString(message.Substring(5)).StringRepresentation;
            // Making No the default button means pressing Enter on a question declines it rather
            // than confirming it.
            var rv = MessageBox.Show(message, TranslationKeyHolder.APP_NAME, buttons, MessageBoxImage.Exclamation, (buttons == MessageBoxButton.YesNoCancel || buttons == MessageBoxButton.YesNo) ? MessageBoxResult.No : MessageBoxResult.OK);
            return rv;
        }
        public static MessageBoxResult ShowError(string message, MessageBoxButton buttons = MessageBoxButton.OK) {
            if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:")) message = new CultureAwareString(message.Substring(5)).StringRepresentation;
            var rv = MessageBox.Show(message, TranslationKeyHolder.APP_NAME, buttons, MessageBoxImage.Hand, (buttons == MessageBoxButton.YesNoCancel || buttons == MessageBoxButton.YesNo) ? MessageBoxResult.No : MessageBoxResult.OK);
            return rv;
        }
        public static MessageBoxResult ShowInfo(string message, MessageBoxButton buttons = MessageBoxButton.OK) {
            if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:")) message = new CultureAwareString(message.Substring(5)).StringRepresentation;
            var rv = MessageBox.Show(message, TranslationKeyHolder.APP_NAME, buttons, MessageBoxImage.Asterisk, (buttons == MessageBoxButton.YesNoCancel || buttons == MessageBoxButton.YesNo) ? MessageBoxResult.No : MessageBoxResult.OK);
            return rv;
        }
    }
}
