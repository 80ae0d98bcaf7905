/*
 * Holds one shared view model for the main window: the app version text, a dynamic XAML model and
 * four visibility flags, of which SetVisibility switches exactly one on. The flags have private
 * setters, so SetVisibility is the only way callers change them. Close first shuts down the
 * connection engine and the config loader, then runs the base close.
 */
using milador.core;
using QuaviTra;

namespace milador.evvodor.controls.model
{
    public class MainViewModel : PropertyNotificationCloseableModel
    {
        public string ProgramVersion
        {
            get
            {
                // The version text comes from AppHelper with the prefix "V" and the argument 2.
                return AppHelper.GetAppVersionString("V", 2);
            }
        }

        public bool ShutDownRequested = false;

        private static MainViewModel _instance = null;
        private static readonly object _lock_instance = new object();

        /// <summary>
        /// Any exception from the engine or the loader is swallowed, so base.Close always runs; if
        /// Dispose throws, CleanUp is skipped.
        /// </summary>
        public override void Close()
        {
            try
            {
                milador.evvodor.connection.Engine.Instance.Dispose();
                loaddata.fileloaders.ConfigLoader.Instance.CleanUp();
            }
            catch
            {
                // do nothing
            }
            base.Close();
        }

        /// <summary>
        /// The check and the creation sit inside the lock, so concurrent first calls build only one
        /// instance; nothing here resets _instance, so later reads outside the lock see the same
        /// object.
        /// </summary>
        public static MainViewModel Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (null == _instance)
                    {
                        _instance = new MainViewModel();
                    }
                }

                return _instance;
            }
        } // property Instance


        /// <summary>
        /// A private constructor leaves Instance as the only way to get the model.
        /// </summary>
        private MainViewModel()
        {

        }

        private DynXamlModel _dynXamlModel = null;
        public DynXamlModel DynXamlModel
        {
            get
            {
                return _dynXamlModel;
            }
            set
            {
                SetNotifyValue(ref _dynXamlModel, value, nameof(DynXamlModel));
            }
        }

        private bool _dynXamlVisible = false;
        public bool DynXamlVisible
        {
            get { return _dynXamlVisible; }
            // Each flag's setter goes through SetNotifyValue, and the private setters leave
            // SetVisibility as the only writer.
            private set
            {
                SetNotifyValue(ref _dynXamlVisible, value, nameof(DynXamlVisible));
            }
        } 

        private bool _locationSummaryControlVisible = false;
        public bool LocationSummaryControlVisible
        {
            get { return _locationSummaryControlVisible; }
            private set
            {
                SetNotifyValue(ref _locationSummaryControlVisible, value, nameof(LocationSummaryControlVisible));
            }
        }

        /// <summary>
        /// This starts true, so the help view is the one shown before any SetVisibility call.
        /// </summary>
        private bool _helpMeVisible = true;
        public bool HelpMeVisible
        {
            get { return _helpMeVisible; }
            private set
            {
                SetNotifyValue(ref _helpMeVisible, value, nameof(HelpMeVisible));
            }
        }

        private bool _deviceProblemControlVisible = false;
        public bool DeviceProblemControlVisible
        {
            get { return _deviceProblemControlVisible; }
            private set
            {
                SetNotifyValue(ref _deviceProblemControlVisible, value, nameof(DeviceProblemControlVisible));
            }
        }

        public enum DisplayType { HELPME, LOCSUMMARY, DYNXAML, DEVICEPROBLEM };
        /// <summary>
        /// Every case writes all four flags, one true and three false; for example, DEVICEPROBLEM
        /// shows only the device problem control. A value outside the enum matches no case and
        /// leaves every flag as it was.
        /// </summary>
        public void SetVisibility(DisplayType type)
        {
            switch(type)
            {
                case DisplayType.HELPME:
                    DynXamlVisible = false;
                    LocationSummaryControlVisible = false;
                    HelpMeVisible = true;
                    DeviceProblemControlVisible = false;
                    return;

                case DisplayType.DYNXAML:
                    DynXamlVisible = true;
                    LocationSummaryControlVisible = false;
                    HelpMeVisible = false;
                    DeviceProblemControlVisible = false;
                    return;

                case DisplayType.LOCSUMMARY:
                    DynXamlVisible = false;
                    LocationSummaryControlVisible = true;
                    HelpMeVisible = false;
                    DeviceProblemControlVisible = false;
                    return;

                case DisplayType.DEVICEPROBLEM:
                    DynXamlVisible = false;
                    LocationSummaryControlVisible = false;
                    HelpMeVisible = false;
                    DeviceProblemControlVisible = true;
                    return;

            }
        }
    }
}
