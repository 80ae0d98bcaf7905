/*
 * Backs a reboot control by exposing localized button texts and a command that reboots the
 * attached device on the base class's background worker. The command runs reboot, which starts
 * that worker; the worker calls Device.Reboot, and canReboot stops the command from being executed
 * again while the worker is still busy.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.model
{
    class RebootModel : ACustomControlModel
    {
        /// <summary>
        /// DisplayName for the Button
        /// </summary>
        private string _buttonText = null;
        /// <summary>
        /// Label written before the button
        /// </summary>
        private string _buttonLabel = null;
        /// <summary>
        /// Text, that should be displayed, when mouse is
        /// over button. (Description on what the button will do.)
        /// </summary>
        private string _warningText = null;

        /// <summary>
        /// Command called, if the reboot-Button is pushed.
        /// </summary>
        private RelayCommand _rebootCommand = null;
        
        public RebootModel(String name, bool baseVisibility) : base(name, baseVisibility)
        {
            // The second argument of each call matches a property name below, so renaming one of
            // those properties means changing it here too.
            AddLocalizedString("reboot.button.ok", "ButtonText");
            AddLocalizedString("reboot.labeltext", "ButtonLabel");
            AddLocalizedString("reboot.warning", "WarningText");

            ReThrowErrors = false;
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new Reboot();
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // With no device the work does nothing, but the result is still set to true.
            if (Device != null)
            {
                Device.Reboot();
            }
            e.Result = true;
        }

        /*---------------------------------*
         * 
         * Button
         * 
         *---------------------------------*/
        public String ButtonText
        {
            get { return _buttonText; }
            set { SetNotifyValue(ref _buttonText, value, "ButtonText"); }
        }

        public String ButtonLabel
        {
            get { return _buttonLabel; }
            set { SetNotifyValue(ref _buttonLabel, value, "ButtonLabel"); }
        }

        public String WarningText
        {
            get { return _warningText; }
            set { SetNotifyValue(ref _warningText, value, "WarningText"); }
        }

        public ICommand RebootCommand
        {
            get
            {
                if (_rebootCommand == null)
                {
                    // Created on first access and cached, so every binding shares one command
                    // instance.
                    _rebootCommand = new RelayCommand(a => { reboot(); }, b => canReboot());
                }
                return _rebootCommand;
            }
        }

        private void reboot()
        {
            // No argument is passed; the worker reads Device itself when it runs.
            startBackgroundWorker(null);
        }

        private Boolean canReboot()
        {
            // Keeps the button disabled while a reboot is running, so a second one cannot start
            // alongside it.
            return !this.isBgwRunning();
        }
    }
}
