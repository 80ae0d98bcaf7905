using QuaviTra.CommProt;

namespace milador.evvodor.connection
{
    public class Protocol
    {
        /// <summary>
        /// Use this to lock the lock object
        /// </summary>
        public readonly object __lock_instance = new object();
        /// <summary>
        /// Held as the interface although the constructor demands the abstract base class.
        /// </summary>
        private readonly ICommProtBase _commprot;
        private readonly int _id;

        /// <summary>
        /// Creates a new Protocol instance.
        /// </summary>
        /// <param name="commProtBase">The commprotocol which accomplish the actual send and receive process</param>
        public Protocol(ACommProtBase commProtBase)
        {
            _commprot = commProtBase;
            // The id is read once here, so ProtocolId keeps the value from construction even if
            // the wrapped protocol would report another later.
            _id = commProtBase.GetProtocolId();
        }

        /// <summary>
        /// Gets the commprot
        /// </summary>
        public ICommProtBase CommProtBase
        {
            get { return _commprot; }
        }

        /// <summary>
        /// Gets the id for this commprotocol
        /// </summary>
        public int ProtocolId
        {
            get { return _id; }
        }
    }
}
