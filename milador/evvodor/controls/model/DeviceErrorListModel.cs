namespace milador.evvodor.controls.model
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Xml.XPath;

    using milador.core;
    using milador.evvodor.culture;
    using milador.evvodor.loaddata;
    using milador.evvodor.loaddata.customcontrolfactories;
    using milador.evvodor.viewTypes;
    using milador.framework;

    using QuaviTra;
    using QuaviTra.CommProt;

    /// <summary>Device error list UI control model</summary>
    internal class DeviceErrorListModel : ACustomControlModel
    {
        string _buttonReload = null;
        string _buttonAcknowledge = null;
        string _warningText = null;

        /// <summary>Instantiates a new DeviceErrorListModel.</summary>
        /// <param name="name">Name of the custom control</param>
        /// <param name="baseVisibility">Initial visibility state</param>
        public DeviceErrorListModel( string name, bool baseVisibility )
            : base( name, baseVisibility )
        {
            // The constructor only registers these keys; the button and warning texts stay null
            // until they are resolved into the named properties.
            AddLocalizedString( "deviceerrorlist.button.reload", "ButtonReload" );
            AddLocalizedString( "deviceerrorlist.button.acknowledge", "ButtonAcknowledge" );
            AddLocalizedString( "deviceerrorlist.warning", "WarningText" );
            // Runs in the constructor, so Device and Device.Port must already be set here; a null
            // Device or Port throws before ParseXmlConfig gets to check Device.
            LoadErrorList();
        }

        /// <summary>Parse custon control XML configuration node, set parameters to control</summary>
        /// <param name="stdnavi">Navigator of XML configuration node</param>
        /// <param name="rootNavigator">Root navigator of XML configuration node</param>
        /// <returns>True on success, otherwise false</returns>
        public override bool ParseXmlConfig( XPathNavigator stdnavi, XPathNavigator rootNavigator )
        {
            // Returning false when the device or its protocol object is absent marks the
            // configuration as failed; the XML node itself is not read.
            if( Device == null || Device.CommProtDevice == null )
            {
                return false;
            }

            return true;
        }

        /// <summary>Specific dispose method of the constructed UI control</summary>
        protected override void dispose()
        {
            releaseErrorItems();
        }

        /// <summary>Detach the current error items from the culture event</summary>
        private void releaseErrorItems()
        {
            if( ErrorList == null )
            {
                return;
            }

            foreach( ErrorItem item in ErrorList )
            {
                item.Detach();
            }
        }

        #region implementing ACustomControlModel()

        /// <summary>Get a new ACustomControlFactory object for the constructed UI control</summary>
        /// <returns>A new ACustomControlFactory object</returns>
        public override ACustomControlFactory GetNewFactory()
        {
            return new DeviceErrorList();
        }

        /// <summary>Specific operation when the control's background worker starts</summary>
        /// <param name="sender">BackgroundWorker object</param>
        /// <param name="e">BackgroundWorker arguments</param>
        protected override void _bgw_DoWork( object sender, DoWorkEventArgs e )
        {
            // The argument comes from Acknowledge, so it is normally an ErrorItem; anything else
            // skips the device call but the list is still reloaded.
            var errItemM = e.Argument as ErrorItem;
            if( Device != null && Device.Port != null && errItemM != null )
            {
                // This call runs on the worker thread, so it must not touch UI-bound objects
                // directly.
                Device.Port.AcknowledgeDeviceError( Device, errItemM._DeviceErrorItem );
            }

            // invoke the update on the UI thread
            UiDispatcherHolder.GuiDispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, (System.Action)
                delegate
                {
                    // The reload creates ErrorItems that hold brushes and BitmapImages, which must
                    // be built on the UI thread, so it is marshalled there rather than run from
                    // the worker.
                    LoadErrorList();
                } );

            // The result is always true, even when nothing was acknowledged.
            e.Result = true;
        }
        #endregion

        /// <summary>Load actual ErrorList</summary>
        private void LoadErrorList()
        {
            // The device returns a fresh list on each call; a null list would throw in the loop
            // below.
            IList<DeviceErrorItem> errItemDevL = Device.Port.GetDeviceErrorList( Device );
            releaseErrorItems();
            // A new list is assigned instead of clearing the old one, so bindings only see the
            // change through the notification that follows.
            ErrorList = new List<ErrorItem>();
            foreach( DeviceErrorItem errItemDev in errItemDevL )
            {
                ErrorList.Add( new ErrorItem( errItemDev ) );
            }

            // ErrorList is an auto-property without notification, so this explicit call is what
            // refreshes the view.
            NotifyPropertyChanged( "ErrorList" );
        }

        /// <summary>Get or set reload button text</summary>
        public string ButtonReload
        {
            get
            {
                return _buttonReload;
            }

            set
            {
                SetNotifyValue<string>( ref _buttonReload, value, "ButtonReload" );
            }
        }

        /// <summary>Get or set acknowledge button text</summary>
        public string ButtonAcknowledge
        {
            get
            {
                return _buttonAcknowledge;
            }

            set
            {
                SetNotifyValue<string>( ref _buttonAcknowledge, value, "ButtonAcknowledge" );
            }
        }

        /// <summary>Get or set warning text</summary>
        public string WarningText
        {
            get
            {
                return _warningText;
            }

            set
            {
                SetNotifyValue<string>( ref _warningText, value, "WarningText" );
            }
        }

        /// <summary>Command for reload</summary>
        RelayCommand _ReloadCommand = null;

        /// <summary>Implementation of command for reload</summary>
        public ICommand ReloadCommand
        {
            get
            {
                if( _ReloadCommand == null )
                {
                    // Created lazily once, so every binding shares the same command instance and
                    // the same can-execute check.
                    _ReloadCommand = new RelayCommand( ( a ) => Reload(), ( b ) => canReload() );
                }

                return _ReloadCommand;
            }
        }

        /// <summary>Command for reload (action to do)</summary>
        void Reload()
        {
            LoadErrorList();
        }

        /// <summary>Command for reload (can do check)</summary>
        bool canReload()
        {
            // Reloading is blocked while an acknowledge runs in the background, so the UI-thread
            // reload cannot overlap the worker's device call.
            return (!isBgwRunning()) && !HasErrors;
        }

        /// <summary>Command for acknowledge</summary>
        RelayCommand _AcknowledgeCommand = null;

        /// <summary>Implementation of command for acknowledge</summary>
        public ICommand AcknowledgeCommand
        {
            get
            {
                if( _AcknowledgeCommand == null )
                {
                    _AcknowledgeCommand = new RelayCommand( ( a ) => Acknowledge( a ), ( b ) => canAcknowledge() );
                }

                return _AcknowledgeCommand;
            }
        }

        /// <summary>Command for acknowledge (action to do), expects an ErrorItem in arg</summary>
        /// <param name="arg">Arguments given for the command</param>
        void Acknowledge( object arg )
        {
            var errItemM = arg as ErrorItem;
            if( errItemM == null )
            {
                // A missing or wrong-typed argument is ignored quietly, without starting the
                // worker.
                return;
            }

            // The device call runs off the UI thread; the list is then reloaded by the worker
            // through the dispatcher.
            startBackgroundWorker( errItemM );
        }

        /// <summary>Command for acknowledge (can do check)</summary>
        bool canAcknowledge()
        {
            // Blocks a second acknowledge while one is still running, so at most one worker call
            // reaches the device at a time.
            return (!isBgwRunning()) && !HasErrors;
        }

        /// <summary>
        /// Check for validation errors on model level.
        /// </summary>
        /// <param name="columnName">Name of property to check for</param>
        /// <returns>Error string or null</returns>
        protected override object getError( string columnName )
        {
            // No model-level validation is done, so any errors come only from the base class.
            return null;
        }

        /// <summary>A list of error items for this device error list</summary>
        public IList<ErrorItem> ErrorList { get; set; }

        /// <summary>Representation of device error item</summary>
        public class ErrorItem : PropertyNotificationObject
        {
            /// <summary>
            /// The item wraps the device record; the code properties below read through to it and
            /// are never copied.
            /// </summary>
            internal DeviceErrorItem _DeviceErrorItem;

            /// <summary>Get the device error code</summary>
            public int ErrorCode
            {
                get
                {
                    return _DeviceErrorItem.ErrorCode;
                }
            }

            /// <summary>Get the device error severity</summary>
            public DeviceErrorSeverity Severity
            {
                get
                {
                    return _DeviceErrorItem.Severity;
                }
            }

            /// <summary>Get the device error info code</summary>
            public int InfoCode
            {
                get
                {
                    return _DeviceErrorItem.InfoCode;
                }
            }

            /// <summary>Get the device error history flag</summary>
            public bool IsHistoric
            {
                get
                {
                    return _DeviceErrorItem.IsHistoric;
                }
            }

            /// <summary>Get or set the icon</summary>
            public ImageSource Icon { get; set; }

            /// <summary>Get or set the description, the rest to translate</summary>
            public CultureAwareString Description { get; set; }

            /// <summary>Get or set the background color</summary>
            public Brush BackgroundColor { get; set; }

            /// <summary>Instantiates a new ErrorItem.</summary>
            /// <param name="source">Device error item object</param>
            public ErrorItem( DeviceErrorItem source )
            {
                _DeviceErrorItem = source;

                // Example: error code 42 gives the key "device.errorcode.42".
                string keyString = "device.errorcode." + source.ErrorCode.ToString();
                Description = new CultureAwareString( keyString );
                // A lookup that returns its own key means no translation exists, so the generic
                // text is used instead.
                if( Description.StringRepresentation.EqualsSafeIgnoreCase( keyString ) )
                {
                    // set generic error info
                    Description = new CultureAwareString( "device.errorcode.genericerror" );
                }

                // select icon
                switch( source.Severity )
                {
                    case DeviceErrorSeverity.NormalOperation:
                        BackgroundColor = new SolidColorBrush( Colors.White );
                        Icon = new System.Windows.Media.Imaging.BitmapImage( new System.Uri( "pack://application:,,,/NorveRix;component/Images/icErrorNormalOp.png", System.UriKind.Absolute ) );
                        break;
                    case DeviceErrorSeverity.SubNormalOperation:
                        BackgroundColor = new SolidColorBrush( Colors.Moccasin );
                        Icon = new System.Windows.Media.Imaging.BitmapImage( new System.Uri( "pack://application:,,,/NorveRix;component/Images/icErrorSubnormal.png", System.UriKind.Absolute ) );
                        break;
                    case DeviceErrorSeverity.ServiceRecommended:
                        BackgroundColor = new SolidColorBrush( Colors.Yellow );
                        Icon = new System.Windows.Media.Imaging.BitmapImage( new System.Uri( "pack://application:,,,/NorveRix;component/Images/icErrorService.png", System.UriKind.Absolute ) );
                        break;
                    case DeviceErrorSeverity.UserManageableError:
                        BackgroundColor = new SolidColorBrush( Colors.Orange );
                        Icon = new System.Windows.Media.Imaging.BitmapImage( new System.Uri( "pack://application:,,,/NorveRix;component/Images/icErrorWarning.png", System.UriKind.Absolute ) );
                        break;
                    case DeviceErrorSeverity.SevereError:
                        BackgroundColor = new SolidColorBrush( Colors.Red );
                        Icon = new System.Windows.Media.Imaging.BitmapImage( new System.Uri( "pack://application:,,,/NorveRix;component/Images/icErrorSevere.png", System.UriKind.Absolute ) );
                        break;
                }

                // listen to culture event to update description message
                CultureLoader.Instance.LanguageChanged += CultureLoader_LanguageChanged;
            }

            void CultureLoader_LanguageChanged( CultureLoader cl )
            {
                NotifyPropertyChanged( "Description" );
            }

            /// <summary>Stop listening to the culture event</summary>
            internal void Detach()
            {
                CultureLoader.Instance.LanguageChanged -= CultureLoader_LanguageChanged;
            }
        }
    }
}
