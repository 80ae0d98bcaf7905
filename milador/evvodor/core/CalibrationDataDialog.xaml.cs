/*
 * Shows a modal dialog with a device's stored calibration data. Show wraps a unit and a CalData in
 * a CalibrationDataDialogModel, makes it the DataContext and returns what ShowDialog returns. The
 * model converts the low and high reference points into the given unit. It formats them, together
 * with offset and gain, as display strings held in dependency properties for the XAML to bind to.
 * Only a CalData00 is read; any other CalData leaves every property unset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.wrapper;
using QuaviTra.CommProt;
using QuaviTra.Measurement;

namespace milador.evvodor.core
{
    /// <summary>
    /// Interaktionslogik für CalibrationDataDialog.xaml
    /// </summary>
    public partial class CalibrationDataDialog : Window
    {
        public CalibrationDataDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Takes its icon from the application's main window, so Application.Current.MainWindow
        /// must exist when this is called. The result is true, false or null, exactly as ShowDialog
        /// reports it.
        /// </summary>
        public static bool? Show(MVUnit mvUnit, CalData calData)
        {
            CalibrationDataDialogModel model = new CalibrationDataDialogModel(mvUnit, calData);

            return new CalibrationDataDialog()
            {
                DataContext = model,
                Icon = Application.Current.MainWindow.Icon,
                Title = TranslationKeyHolder.APP_NAME
            }.ShowDialog();
        }

        private void _okButton_Click(object sender, RoutedEventArgs e)
        {
            if (DialogResult.HasValue)
                DialogResult = true;
            if (!DialogResult.HasValue)
                Close();
        }
    }

    /// <summary>
    /// Its values are dependency properties, so a binding sees each change; an instance serves as
    /// the dialog's DataContext rather than as a shown element.
    /// </summary>
    public class CalibrationDataDialogModel : FrameworkElement
    {
        public CalibrationDataDialogModel(MVUnit mvUnit, CalData calData)
        {
            // A CalData that is not a CalData00 skips the whole block and leaves all four
            // properties null.
            CalData00 calData00 = calData as CalData00;
            if (calData00 != null)
            {
                // Each reference point passes through MeasValue with the unit's code, so the
                // number shown is in mvUnit's unit. "0.###" keeps at most three decimals: 12.34567
                // becomes "12.346" and 20.0 becomes "20".
                MeasValue mv = new MeasValue(calData00.mvCode, MVOrigin._REFERENCE, calData00.ptLo, mvUnit.Code, false);
                ReferenceValueLow = mv.Value.ToString("0.###") + " " + mvUnit.StringRepresentation;

                mv = new MeasValue(calData00.mvCode, MVOrigin._REFERENCE, calData00.ptHi, mvUnit.Code, false);
                ReferenceValueHigh = mv.Value.ToString("0.###") + " " + mvUnit.StringRepresentation;

                // Offset and gain keep up to five decimals, e.g. 0.0000123 shows as "0.00001".
                Offset = calData00.offset.ToString("0.#####");

                Gain = calData00.gain.ToString("0.#####");
            }
        }
        #region Properties

        public static readonly DependencyProperty ReferenceValueLowProperty =
            DependencyProperty.Register("ReferenceValueLow", typeof(string), typeof(CalibrationDataDialogModel),
                new FrameworkPropertyMetadata());

        public string ReferenceValueLow
        {
            get { return (string)GetValue(ReferenceValueLowProperty); }
            // Each setter turns the two characters backslash and n into a real line break before
            // storing, so a null value would throw here.
            set { this.SetValue(ReferenceValueLowProperty, value.Replace(@"\n", "\n")); }
        } 

        public static readonly DependencyProperty ReferenceValueHighProperty =
            DependencyProperty.Register("ReferenceValueHigh", typeof(string), typeof(CalibrationDataDialogModel),
                new FrameworkPropertyMetadata());

        public string ReferenceValueHigh
        {
            get { return (string)GetValue(ReferenceValueHighProperty); }
            set { this.SetValue(ReferenceValueHighProperty, value.Replace(@"\n", "\n")); }
        }

        public static readonly DependencyProperty OffsetProperty =
            DependencyProperty.Register("Offset", typeof(string), typeof(CalibrationDataDialogModel),
                new FrameworkPropertyMetadata());

        public string Offset
        {
            get { return (string)GetValue(OffsetProperty); }
            set { this.SetValue(OffsetProperty, value.Replace(@"\n", "\n")); }
        }

        public static readonly DependencyProperty GainProperty =
            DependencyProperty.Register("Gain", typeof(string), typeof(CalibrationDataDialogModel),
                new FrameworkPropertyMetadata());

        public string Gain
        {
            get { return (string)GetValue(GainProperty); }
            set { this.SetValue(GainProperty, value.Replace(@"\n", "\n")); }
        }
        #endregion
    }


}
