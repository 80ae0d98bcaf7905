/*
 * Runs the application startup sequence. It installs three process-wide exception handlers, loads
 * customer branding and shows the splash screen, then parses command-line arguments into Params.
 * It then configures DataGrid context inheritance and the UI language, runs AppModel.StartUp and
 * opens the main window. Params must be filled before AppModel.StartUp, because its command-line
 * handlers read them back through App.Current. When the dispatcher first goes idle, an update
 * check runs and AppModel.DelayedStartUp is pushed to a background worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using milador.evvodor.connection;
using milador.evvodor.controls.connection;
using milador.evvodor.controls.model;
using milador.evvodor.core;
using milador.evvodor.loaddata;
using milador.evvodor.loaddata.fileloaders;
using Microsoft.Win32;

namespace milador.evvodor
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds one entry per raw argument, in command-line order; AppModel reads it for the PORT,
        /// SERVICE and SOFE options.
        /// </summary>
        public readonly List<CmdLineParam> Params = new List<CmdLineParam>();
        void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            this.Dispatcher.UnhandledException += Dispatcher_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // Must run before the splash screen is built, because it sets AppModel.SplashScreen
            // from the customer data file.
            AppModel.LoadCustomerResources();
            var s = new controls.SplashScreen(AppModel.SplashScreen);
            s.Show();

            foreach (var param in e.Args)
            {
                Params.Add(new CmdLineParam(param));
            }
            ConfigLoader.Instance.Init(new ZipCompoundDataProvider());

            // DataGridColumn is not a FrameworkElement and has no DataContext of its own; this
            // makes the property settable on it so OnDataContextChanged can write into it.
            FrameworkElement.DataContextProperty.AddOwner(typeof(System.Windows.Controls.DataGridColumn));

            // Set proper DataContext for "Content" property of DataGridTemplateColumn to Inherit.
            FrameworkElement.DataContextProperty.OverrideMetadata(
                typeof(System.Windows.Controls.DataGrid), new FrameworkPropertyMetadata(
                    null, FrameworkPropertyMetadataOptions.Inherits, OnDataContextChanged));
            AppModel.StartUp();
            // Without this override WPF formats bound numbers and dates as en-US; it makes every
            // FrameworkElement default to the current culture's language.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
            // DispatcherInactive fires whenever the queue empties. The handler detaches itself, so
            // its work runs once, after the first window is up.
            this.Dispatcher.Hooks.DispatcherInactive += Hooks_DispatcherInactive;

            MainWindow = new MainWindow();
            MainWindow.ShowActivated = true;
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            Current.MainWindow = MainWindow;
            MainWindow.Show();
        }

        static void DiagnosticMsg(string caller, string msg)
        {
            DateTime now = DateTime.Now;
            System.Diagnostics.Trace.TraceInformation(
                 String.Format("{0} - {1}: {2}", now.ToString("HH:mm:ss.fff"), caller, msg));
        }

        // Handle exceptions for logging and ignore appropriate exceptions.

        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            DiagnosticMsg("UnhandledException(1)", e.Message);
        }

        void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            DiagnosticMsg("UnhandledException(2)", args.Exception.Message);
            // Marking the exception handled keeps the UI thread running instead of terminating the
            // application.
            args.Handled = true;
        }
        void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            DiagnosticMsg("UnhandledException(4)", args.Exception.Message);
            // Marks the task exception as observed so it is not escalated when the task is
            // finalized.
            args.SetObserved();
        }
#pragma warning disable IDE1006 // Naming Styles
        private void Hooks_DispatcherInactive(object sender, EventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            this.Dispatcher.Hooks.DispatcherInactive -= Hooks_DispatcherInactive;

            Engine.OnlineCheckForAppUpdateAutomatically();

            // do not perform time intesive things in ui-thread
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += bgw_DoWork;
            bgw.RunWorkerAsync();
        }

        void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            AppModel.DelayedStartUp();
        }

        static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.DataGrid dataGrid = d as System.Windows.Controls.DataGrid;
            if (dataGrid != null)
            {
                foreach (var column in dataGrid.Columns)
                {
                    // For example, when a grid's DataContext changes to a new view model, that
                    // object is pushed into each column, so column bindings follow the grid.
                    column.SetValue(FrameworkElement.DataContextProperty, e.NewValue);
                }
            }
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            AppModel.ShutDown();
        }
    }
}
