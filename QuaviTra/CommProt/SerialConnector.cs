using System.Collections.Generic;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// This class saves all plugged in devices.
    /// </summary>
    public class SerialConnector
    {
        /// <summary>
        /// Mutual exclusion
        /// </summary>
        private static readonly object _lock_instance = new object();

        /// <summary>
        /// Static instance of SerialConnector
        /// </summary>
        private static SerialConnector _instance;
        /// <summary>
        /// Saves all devices which are plugged in
        /// </summary>
        private readonly Dictionary<string, ACommProtBase> _ports;


        /// <summary>
        /// private constructor call
        /// </summary>
        private SerialConnector()
        {
            _ports = new Dictionary<string, ACommProtBase>();
        }


        /// <summary>
        /// Returns an instance of SerialConnector
        /// </summary>
        public static SerialConnector Instance
        {
            get
            {
                // Only creation is guarded by this lock; the returned instance and its Ports
                // dictionary are used without it.
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new SerialConnector();
                    }
                }

                return _instance;
            }
        }


        /// <summary>
        /// Exposes the live dictionary, so callers can add or remove entries without going through
        /// Attach and Detach.
        /// </summary>
        public Dictionary<string, ACommProtBase> Ports
        {
            get { return _ports; }
        }


        /// <summary>
        /// Disconnects a device from a given port.
        /// </summary>
        /// <param name="port">The COM port to detach.</param>
        public void Detach(string port)
        {
            // Unknown ports are ignored; a detached port keeps its key with a null value.
            if (_ports.ContainsKey(port))
            {
                if (_ports[port] != null)
                {
                    // Device connected

                    _ports[port].Disconnect();
                    // Cleared only after Disconnect returns; if Disconnect throws, the old
                    // protocol stays registered.
                    _ports[port] = null;
                }
            }
        }


        /// <summary>
        /// Connects a device to a given port.
        /// </summary>
        /// <param name="protocol">The protocol instance to attach to the port.</param>
        /// <param name="port">The overall port identifier.</param>
        public void Attach(ACommProtBase protocol, string port)
        {
            // An occupied key is always removed before the Add below, which would otherwise throw
            // on a duplicate key; re-attaching the same instance returns early without
            // reconnecting.
            if (_ports.ContainsKey(port))
            {
                if (_ports[port] != null)
                {
                    // Device connected

                    if (_ports[port] != protocol)
                    {
                        // Disconnect the connected device
                        _ports[port].Disconnect();
                        _ports[port] = null;
                    }
                    else
                    {
                        // Reconnected, nothing to do
                        return;
                    }
                }

                // remove null device
                _ports.Remove(port);
            }

            // Add the connected device
            _ports.Add(port, protocol);
        }
    }
}
