/*
 * Dialog that accepts an unlock code for a device and, if the code decrypts to a record that names
 * that device's serial number, calls GetMediaCorrections on the device's port. Show stores the new
 * model in a static field, which the OK handler later reads. The handler Base32-decodes and
 * AES-decrypts the code, checks a version prefix, a CRC16 Modbus checksum and two length fields,
 * and compares the embedded serial and id. Results that need reporting are shown through
 * MessageBox on the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.connection;

namespace milador.evvodor.core
{
    /// <summary>
    /// Interaction logic for UnlockMediaSwitchDialog.xaml
    /// </summary>
    public partial class UnlockMediaSwitchDialog : Window
    {
        /// <summary>
        /// Shared by all instances: each Show overwrites it, and the OK handler of whichever dialog
        /// is open reads it.
        /// </summary>
        private static UnlockMediaSwitchDialogModel _model;

        public UnlockMediaSwitchDialog()
        {
            InitializeComponent();
        }

        public static bool? Show(connection.model.Device device)
        {
            // device must not be null, because the model constructor reads its SerialNumber.
            _model = new UnlockMediaSwitchDialogModel("UnlockMediaSwitchDialog", true, device);
            var msg = new UnlockMediaSwitchDialog
            {
                DataContext = _model,
                Icon = Application.Current.MainWindow.Icon,
                Title = TranslationKeyHolder.APP_NAME
            };
            return msg.ShowDialog();
        }

        private void _okButton_Click(object sender, RoutedEventArgs e)
        {
            var dev = _model?.Device;
            // Without a model or device the handler returns and the dialog stays open.
            if( null == dev ) return;

            var uc = _model?.UnlockCode;
            bool bSerialIsOk = false;
            string sSerialInCodeLower = null;
            if( !String.IsNullOrWhiteSpace(uc) )
            {
                try
                {
                    var key = QuaviTra.EncodingBase32.DecodeToBytes("<BASE32_AES_KEY>");

                    // Any exception from decoding, decryption or parsing is caught below and
                    // leaves bSerialIsOk false, which is then reported as an invalid code.
                    var decryptedbytes = QuaviTra.Crypto.Aes.Decrypt(QuaviTra.EncodingBase32.DecodeToBytes(QuaviTra.StringHelper.RemoveAllButAlphaNum(uc)), "<AES_PASSPHRASE>", key);
                    var unlockCodeString = decryptedbytes;

                    // The decrypted text is read as "1|", four hex digits of CRC, two hex digits
                    // for len1, two hex digits for len2, then len1 characters of serial followed
                    // by len2 characters of id.
                    if( unlockCodeString.StartsWith("1|") )
                    {
                        //found version
                        var ipos = unlockCodeString.IndexOf('|');
                        if( -1 != ipos )
                        {
                            // The StartsWith check puts the first '|' at index 1, so this drops
                            // the "1|" prefix.
                            unlockCodeString = QuaviTra.StringHelper.Mid(unlockCodeString, ipos + 1);

                            ushort ushCrcLSB16 = QuaviTra.StringHelper.ToUInt16("0x" + QuaviTra.StringHelper.Left(unlockCodeString, 4));

                            // The CRC is computed over everything after its own four digits,
                            // including both length fields and the payload.
                            unlockCodeString = QuaviTra.StringHelper.Mid(unlockCodeString, 4);

                            //check crcLSB16 of rest
                            if( ushCrcLSB16 == QuaviTra.CRC.CRC16_Modbus.GetCRC16(QuaviTra.StringHelper.StringToByteArray(unlockCodeString)) )
                            {
                                //get len of first substring
                                byte len1 = QuaviTra.StringHelper.ToByte("0x" + QuaviTra.StringHelper.Left(unlockCodeString, 2));
                                // Each length is two hex digits, so "0A" means ten characters and
                                // the largest possible length is 255.
                                unlockCodeString = QuaviTra.StringHelper.Mid(unlockCodeString, 2);

                                //get len of second substring
                                byte len2 = QuaviTra.StringHelper.ToByte("0x" + QuaviTra.StringHelper.Left(unlockCodeString, 2));
                                unlockCodeString = QuaviTra.StringHelper.Mid(unlockCodeString, 2);
                                
                                //ensure that length matches
                                if( unlockCodeString.Length == (len1+len2) )
                                {
                                    // Example: len1 8 and len2 2 require exactly ten remaining
                                    // characters; the first eight are the serial and the last two
                                    // are the id, which must read "01".
                                    string sSerial = QuaviTra.StringHelper.Left(unlockCodeString, len1);
                                    unlockCodeString = QuaviTra.StringHelper.Mid(unlockCodeString, len1);
                                    string sRest = QuaviTra.StringHelper.Left(unlockCodeString, len2);
                                    unlockCodeString = QuaviTra.StringHelper.Mid(unlockCodeString, len2);

                                    //ensure rest contains some id code that mattches what we want
                                    if( (QuaviTra.StringHelper.EqualsSafe(sRest, "01")) && (QuaviTra.StringHelper.EqualsSafe(sSerial, dev.SerialNumber.ToLower())) )
                                    {
                                        bSerialIsOk = true;
                                        sSerialInCodeLower = sSerial;
                                    }
                                }
                            }
                        }
                    }
                }
                catch( Exception )
                {
                    //decryption failed, no unlock for you
                }
            }

            // Both conditions come from the parse above; an invalid code shows a message and
            // returns, leaving the dialog open for another attempt.
            if( bSerialIsOk && QuaviTra.StringHelper.EqualsSafeIgnoreCase(sSerialInCodeLower, dev.SerialNumber) )
            {
                // The failure text is set in advance and cleared only when GetMediaCorrections
                // returns true, so both a false result and an exception lead to it being shown.
                String msg = new viewTypes.CultureAwareString("unlockmediaswitchdialog.unlockcode.failedtoapply").StringRepresentation;
                try
                {
                    QuaviTra.CommProt.MediaCorrection[] co;
                    QuaviTra.CommProt.MediaCorrectionType t;
                    QuaviTra.CommProt.EFParameterSet p;
                    bool upi;
                    // The out values are not used afterwards; only the returned flag decides
                    // success.
                    var b = dev.Port.GetMediaCorrections(dev, -816, out co, out t, out upi, out p);
                    if( b )
                    {
                        msg = null;
                    }
                }
                catch( Exception )
                {
                    // Debugger.Break signals an attached debugger; afterwards, the failure message
                    // that was set in advance is shown.
                    System.Diagnostics.Debugger.Break();
                    //not the end of the World.  It just won't go away, stay locked (media switch will be disabled)
                }
                if( !String.IsNullOrWhiteSpace(msg) )
                {
                    // After this message the handler still goes on to close the dialog, unlike the
                    // invalid-code branch.
                    framework.UiDispatcherHolder.Instance.UiExecute(new Action(() => { MessageBox.Show(msg); }));
                }
            }
            else
            {
                String msg = new viewTypes.CultureAwareString("unlockmediaswitchdialog.unlockcode.invalid").StringRepresentation;
                framework.UiDispatcherHolder.Instance.UiExecute(new Action(() => { MessageBox.Show(msg); }));
                return;
            }

            // For a dialog opened by Show, DialogResult is still null at this point, so it is the
            // Close call below that ends the dialog.
            if( this.DialogResult != null ) this.DialogResult = true;
            if( this.DialogResult == null ) this.Close();
        }

        private void _cancelButton_Click(object sender, RoutedEventArgs e)
        {
            if( this.DialogResult != null ) this.DialogResult = false;
            this.Close();
        }
    }

    /// <summary>
    /// View model bound by the dialog: three labels registered with resource keys through
    /// AddLocalizedString, the device serial for display, and the UnlockCode text that the OK
    /// handler parses.
    /// </summary>
    public class UnlockMediaSwitchDialogModel : controls.model.ACustomControlModel
    {
        private String _LabelGetInfo1;
        public String LabelGetInfo1
        {
            get
            {
                return _LabelGetInfo1;
            }
            set
            {
                SetNotifyValue(ref _LabelGetInfo1, value);
            }
        }

        private String _LabelGetInfo2;
        public String LabelGetInfo2
        {
            get
            {
                return _LabelGetInfo2;
            }
            set
            {
                SetNotifyValue(ref _LabelGetInfo2, value);
            }
        }

        private String _LabelUnlockInfo1;
        public String LabelUnlockInfo1
        {
            get
            {
                return _LabelUnlockInfo1;
            }
            set
            {
                SetNotifyValue(ref _LabelUnlockInfo1, value);
            }
        }

        private String _SerialNumber;
        public String SerialNumber
        {
            get
            {
                return _SerialNumber;
            }
            set
            {
                SetNotifyValue(ref _SerialNumber, value);
            }
        }

        private String _UnlockCode;
        public String UnlockCode
        {
            get
            {
                return _UnlockCode;
            }
            set
            {
                SetNotifyValue(ref _UnlockCode, value);
            }
        }


        public UnlockMediaSwitchDialogModel(string name, bool baseVisibility, connection.model.Device device) : base(name, baseVisibility)
        {
            AddLocalizedString("unlockmediaswitchdialog.getinfo1", "LabelGetInfo1");
            AddLocalizedString("unlockmediaswitchdialog.getinfo2", "LabelGetInfo2");
            AddLocalizedString("unlockmediaswitchdialog.unlockinfo1", "LabelUnlockInfo1");
            // The serial is copied once at construction, so later changes on the device are not
            // reflected here.
            SerialNumber = device.SerialNumber;
        }

        protected override void dispose()
        {
        }
        public override loaddata.customcontrolfactories.ACustomControlFactory GetNewFactory()
        {
            // Returns no factory; UnlockMediaSwitchDialog.Show creates this model directly.
            return null;
        }
    }
}
