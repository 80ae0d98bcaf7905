/*
 * View model for a small dialog that asks the user for one string. The full constructor takes the
 * icon from the application's main window, and the title too when none is given. It looks up the
 * label text in resources, formats it with optional parameters, and defaults the button text to
 * "OK". The abort and OK commands set DialogResult to false or true, with change notification.
 */
using milador.core;
using milador.framework;
using System.Windows;
using System.Windows.Media;

namespace milador.evvodor.controls.model
{
    public class CustomizeableStringInputWindowModel
        :PropertyNotificationFrameworkElement
        {
        private readonly string _label="Label";
            private readonly ImageSource _icon;
            private readonly string _title;
            private readonly string _buttonText;
            private string _text;
            private bool? _dialogResult;

            /// <summary>
            /// Keeps the default label "Label" and has no title, icon or button text; only the size
            /// is set.
            /// </summary>
            public CustomizeableStringInputWindowModel ()
            {
            this.Width = 200;
            this.Height = 60;
            }

            /// <summary>
            /// Uses the main window's title, no label parameters and an "OK" button.
            /// </summary>
            public CustomizeableStringInputWindowModel (int width, int height, string labelKey):this( null, width, height, labelKey, null, null)
            {
            }

            public CustomizeableStringInputWindowModel (string title, int width, int height, string labelKey, string[]labelParams, string buttonText)
            {
            // Requires Application.Current.MainWindow to exist, since both the icon and the
            // fallback title are read from it.
            _icon = System.Windows.Application.Current.MainWindow.Icon;
            if (title == null)
                title = System.Windows.Application.Current.MainWindow.Title;
            _title = title;
            this.Width = width;
            this.Height = height;
            string label = FindResource (labelKey) as string;
            // The string array fills the placeholders in order, e.g. a label "{0} of {1}" with
            // {"3","5"} becomes "3 of 5".
            if (labelParams != null)
                _label = string.Format (label, labelParams);
            else
                _label = label;

            _buttonText = buttonText ??"OK";
            }


            public ImageSource Icon
            {
                get { return _icon; }
            }

            public string Title
            {
                get { return _title; }
            }

            public string Label
            {
                get { return _label; }
            }

            public string ButtonText
            {
                get { return _buttonText; }
            }

            /// <summary>
            /// Null until the user types; set through the notifying helper so that bindings see
            /// each change.
            /// </summary>
            public string Text
            {
                get { return _text; }
                set
                {
                SetNotifyValue("Text", ref _text, value);
                }
            }

            /// <summary>
            /// Null until a command runs; OK sets it to true and abort sets it to false.
            /// </summary>
            public bool? DialogResult
            {
                get { return _dialogResult; }
                set
                {
                SetNotifyValue ("DialogResult", ref _dialogResult, value);
                }
            }

            private RelayCommand _abortCommand;
            public RelayCommand AbortCommand
            {
                get
                {
                    if (_abortCommand == null)
                    {
                    _abortCommand = new RelayCommand (a =>
                    {
                    this.DialogResult = false;
                    });
                    }

                    return _abortCommand;
                }
            }

            private RelayCommand _okCommand;
            public RelayCommand OKCommand
            {
                get
                {
                    if (_okCommand == null)
                    {
                    _okCommand = new RelayCommand (a =>
                    {
                    this.DialogResult = true;
                    });
                    }

                    return _okCommand;
                }
            }
        }
}
