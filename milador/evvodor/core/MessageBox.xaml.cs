/*
 * A WPF window used as a message box: each static Show or ShowKey method wraps its text in a
 * MessageBoxModel used as DataContext, takes the main window's icon and the translated application
 * name as its title, makes the OK button visible and opens the window with ShowDialog. ShowKey
 * resolves a resource key with optional format arguments, while Show displays literal text or
 * walks through an exception. The OK handler ends the window through DialogResult, or through
 * Close when DialogResult cannot be set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.core
{
    /// <summary>
    /// Replaces the Windows MessageBox (for not being nicely modeless)
    /// </summary>
    public partial class MessageBox : Window
    {
        public MessageBox()
        {
            InitializeComponent();
        }

        public static bool? ShowKey(string messageKey)
        {
            var mbmodel = new MessageBoxModel(messageKey, null);
            // Requires Application.Current.MainWindow to be set, because its Icon is read here.
            var msg = new MessageBox
            {
                DataContext = mbmodel,
                Icon = Application.Current.MainWindow.Icon,
                Title = TranslationKeyHolder.APP_NAME,
                _okButton = { Visibility = Visibility.Visible }
            };
            return msg.ShowDialog();
        }
        public static bool? Show(string message)
        {
            var mbmodel = new MessageBoxModel(null, new string[] { message });
            var msg = new MessageBox
            {
                DataContext = mbmodel,
                Icon = Application.Current.MainWindow.Icon,
                Title = TranslationKeyHolder.APP_NAME,
                _okButton = { Visibility = Visibility.Visible }
            };
            return msg.ShowDialog();
        }
        public static bool? Show(Exception exc)
        {
            // Inner exceptions are shown first through recursion, so in a chain the innermost
            // appears first. Then the type and message are shown, and the stack trace only if that
            // box returned true; null returns false.
            if (null != exc)
            {
                Show(exc.InnerException);
                if (Show(String.Format("{0}\n{1}", exc.GetType(), exc.Message)) == true)
                {
                    return Show(exc.StackTrace);
                }
            }
            return false;
        }

        public static bool? ShowKey(string messageKey, string param)
        {
            var mbmodel = new MessageBoxModel(messageKey, new string[] { param });
            var msg = new MessageBox
            {
                DataContext = mbmodel,
                Icon = Application.Current.MainWindow.Icon,
                Title = TranslationKeyHolder.APP_NAME,
                _okButton = { Visibility = Visibility.Visible }
            };
            return msg.ShowDialog();
        }
        public static bool? ShowKey(string messageKey, string[] parameters)
        {
            var mbmodel = new MessageBoxModel(messageKey, parameters);
            var msg = new MessageBox
            {
                DataContext = mbmodel
            };
            msg.Icon = Application.Current.MainWindow.Icon;
            msg.Title = TranslationKeyHolder.APP_NAME;
            msg._okButton.Visibility = Visibility.Visible;
            
            // Only this overload catches exceptions from ShowDialog, returning null instead.
            try
            {
                return msg.ShowDialog();
            }
            catch { }
            return null;
        }

        private void _okButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set to true when the window is modal; otherwise the window is
            // closed directly.
            try { this.DialogResult = true; } catch (InvalidOperationException) { }
            if (this.DialogResult == null) this.Close();
        }
    }
}
