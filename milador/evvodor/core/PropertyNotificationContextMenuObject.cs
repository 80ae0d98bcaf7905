/*
 * Base class for notifying view models that expose a bindable list of context-menu items with an
 * enabled flag, and that can run one action at a time on a BackgroundWorker. asyncRun stores the
 * action and its completion callback in shared fields and starts the worker with the argument;
 * bgw_started and the action then run on the worker thread. The completion handler runs the
 * callback, clears the fields and finally calls the bgw_completed hook.
 */
using System;
using System.ComponentModel;
using System.Windows;
using milador.core;

namespace milador.evvodor.core
{
    /// <summary>
    /// Extends the PropertyNotificationObject with a context menu
    /// - use asyncRun when having long-running, possibly blocking tasks
    /// </summary>
    public abstract class PropertyNotificationContextMenuObject : PropertyNotificationObject
    {
        protected bool _contextMenuEnabled = false;

        private BackgroundWorker _bgw = null;
        private Action<object> _bgwAction = null;
        private Action _bgwCompletedAction = null;

        protected readonly BindingList<ContextMenuItem> _contextMenu = new BindingList<ContextMenuItem>();
        public BindingList<ContextMenuItem> ContextMenu
        {
            get
            {
                return _contextMenu;
            }
        }

        public bool ContextMenuEnabled
        {
            get { return _contextMenuEnabled; }
            set { SetNotifyValue(ref _contextMenuEnabled, value); }
        }

        protected void asyncRun(Action<object> performAction, object param, Action completedAction)
        {
            // While a worker is busy, the call is dropped, not queued; bgw_available reports
            // whether a new call would run.
            if (null == _bgw)
            {
                _bgwAction = performAction;
                _bgwCompletedAction = completedAction;
                _bgw = new BackgroundWorker();
                _bgw.DoWork += new DoWorkEventHandler(_bgw_DoAction);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgw_CompletedAction);
                _bgw.RunWorkerAsync(param);
            }
        }

        private void _bgw_DoAction(object sender, DoWorkEventArgs e)
        {
            bgw_started();
            if (null != _bgwAction) _bgwAction(e.Argument);
        }

        /// <summary>
        /// The completion callback runs while the worker is still marked busy, but the fields are
        /// cleared before bgw_completed, so an override of bgw_completed can call asyncRun again.
        /// </summary>
        private void _bgw_CompletedAction(object sender, RunWorkerCompletedEventArgs e)
        {
            if (null != _bgwCompletedAction) _bgwCompletedAction();
            _bgw = null;
            _bgwAction = null;
            _bgwCompletedAction = null;
            bgw_completed();
        }

        protected bool bgw_available()
        {
            return ( null == _bgw );
        }

        protected virtual void bgw_started()
        {
        }

        protected virtual void bgw_completed()
        {
        }
    }
}
