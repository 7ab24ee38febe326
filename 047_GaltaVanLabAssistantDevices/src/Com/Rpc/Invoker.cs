namespace GaltaVan.LabAssistant.Devices.Com.Rpc {
    public partial class RPC {
        /// <summary>
        /// Common base of the handlers that an RPC function table holds: the local call invokers
        /// (<see cref="SynchronCallInvoker"/>, <see cref="AsynchronCallInvoker"/>) and the
        /// callback invokers of remote functions. Each kind adds its own invoke method.
        /// </summary>
        public interface Invoker {
        }
    }
}
