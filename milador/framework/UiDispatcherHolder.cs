using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;

namespace milador.framework
{
    /// <summary>
    /// Holds the dispatcher of the GUI thread so that worker threads can run code there. Touch()
    /// is called on the GUI thread (MainWindow constructor) to capture it.
    /// </summary>
    public class UiDispatcherHolder
    {
        private static readonly object _lock = new object();
        private static UiDispatcherHolder _instance;
        private readonly Dispatcher _dispatcher;

        private UiDispatcherHolder(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Makes the dispatcher of the calling thread the GUI dispatcher.
        /// </summary>
        public static void Touch()
        {
            lock (_lock)
            {
                if (_instance == null || _instance._dispatcher != Dispatcher.CurrentDispatcher)
                    _instance = new UiDispatcherHolder(Dispatcher.CurrentDispatcher);
            }
        }

        /// <summary>
        /// Before Touch() the application's dispatcher is used, or that of the calling thread when
        /// there is no application.
        /// </summary>
        public static UiDispatcherHolder Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        Application app = Application.Current;
                        _instance = new UiDispatcherHolder(app != null ? app.Dispatcher : Dispatcher.CurrentDispatcher);
                    }
                    return _instance;
                }
            }
        }

        public static Dispatcher GuiDispatcher
        {
            get { return Instance.Dispatcher; }
        }

        public Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }

        /// <summary>
        /// Runs action at once when called on the GUI thread, otherwise queues it there and
        /// returns without waiting.
        /// </summary>
        public void UiExecute(Action action)
        {
            if (_dispatcher.CheckAccess())
                action();
            else
                _dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Same as UiExecute(Action) for a delegate with arguments.
        /// </summary>
        public void UiExecute(Delegate method, params object[] args)
        {
            if (_dispatcher.CheckAccess())
            {
                try
                {
                    method.DynamicInvoke(args);
                }
                catch (TargetInvocationException exc) when (exc.InnerException != null)
                {
                    // Rethrown unwrapped, as a direct call of an Action would throw it.
                    ExceptionDispatchInfo.Capture(exc.InnerException).Throw();
                }
            }
            else
                _dispatcher.BeginInvoke(method, args);
        }

        /// <summary>
        /// Runs func on the GUI thread and waits for its result; exceptions reach the caller.
        /// </summary>
        public TRes BlockingUiExecute<TRes>(Func<TRes> func)
        {
            if (_dispatcher.CheckAccess())
                return func();
            return _dispatcher.Invoke(func);
        }

        public TRes BlockingUiExecute<TArg, TRes>(Func<TArg, TRes> func, TArg arg)
        {
            return BlockingUiExecute(() => func(arg));
        }
    }
}
