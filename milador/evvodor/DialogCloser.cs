/*
 * Attached property that lets a binding close a dialog: when DialogResult changes to a non-null
 * value on a loaded Window, the value is copied to Window.DialogResult, which closes a window
 * shown with ShowDialog.
 */
using System.Windows;


namespace milador.evvodor
{
    public static class DialogCloser
    {
        public static readonly DependencyProperty DialogResultProperty =
            DependencyProperty.RegisterAttached(
                "DialogResult",
                typeof(bool?),
                typeof(DialogCloser),
                new PropertyMetadata(DialogResultChanged));

        private static void DialogResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Window window = d as Window;
            // Null values, targets that are not a Window and windows not yet loaded are ignored.
            if (window != null && e.NewValue != null && window.IsLoaded)
                window.DialogResult = e.NewValue as bool?;
        }

        public static void SetDialogResult(Window target, bool? value)
        {
            target.SetValue(DialogResultProperty, value);
        }
    }
}
