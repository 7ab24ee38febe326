namespace GaltaVan.LabAssistant.Devices.Com.Rpc {
    using System;

    /// <summary>
    /// This class represents a failure condition that can be thrown during an RPC call
    /// </summary>
    public class RPCException : Exception {
        /// <summary>
        /// Raised by the RPC client when a reply cannot be read.
        /// </summary>
        public RPCException()
            : base() {
        }

        public RPCException(string errorMessage)
            : base(errorMessage) {
        }
    }
}
