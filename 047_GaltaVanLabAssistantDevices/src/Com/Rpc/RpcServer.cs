using GaltaVan.Com;
using GaltaVan.Com.Rpc;
using GaltaVan.Com.Rpc.CHandlers;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Measurement;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc{
    //---------------------------------------------------
    // RPCServer
    //---------------------------------------------------
    /// <summary>
    /// The RPC server transmits function calls to the remote client's function.
    /// </summary>
    /// <remarks>
    /// The RPC server forwards packets from LocalRPCFunction to the client, 
    /// and receives packets that contains calls to the local functions.
    /// </remarks>
    /// <seealso cref="RPC"/>
    public class RPCServer : RPC{

        /// <summary>
        /// Answers a client's request to turn a function name into the numeric id used in later
        /// calls.
        /// </summary>
        private class ConnectFunction : SynchronCallInvoker, Invoker{
            private RPCServer owner;

            internal ConnectFunction(RPCServer owner){
                this.owner = owner;
            }
            public void invoke(ExtractBuffer input, BuildBuffer output){
                string name = input.readString();
                int id = owner.identifyFunction(name);
                if (id < 0)
                    id = 0;     // Return a non-negative id as an error indication
                output.appendInt16(id);
            }
        }

        protected RPCServer(ReceiverSocket receiver) : base(receiver, true){
            SynchronLocalFunction synchron = new SynchronLocalFunction(
                "__connectFunction", "int16", new string[]{"", ""}, new ConnectFunction(this), false);
            // The fixed id of -3 lets a client reach this function before it has resolved any
            // names.
            synchron.id = -3;
            addSystemFunction(synchron);
        }

        protected void setTimeStart(AbsTime timeStart){
            this.timeStart = timeStart;
        }

        //----------------------------------------------
        // toRelativeTime
        //----------------------------------------------
        /// <summary>
        /// Converts the specified AbsTime to the seconds elapsed since this server was started.
        /// </summary>
        /// <param name="absTime">The time to convert to relative time.</param>
        /// <returns>The time, in seconds, since the start of the series.</returns>
        public double toRelativeTime(AbsTime absTime){
            // The result is in seconds relative to timeStart; until setTimeStart is called, it
            // uses whatever timeStart holds. For example, a start of 100.0 and a time of 112.5
            // give 12.5.
            return absTime.ToDouble() - timeStart.ToDouble();
        }

        public double getCurrentRelativeTime(){
            return toRelativeTime(AbsTime.Now);
        }

        public override void open(){
            base.open();
        }

        public override void close(){
            base.close();
        }
    };
}
