/*
 * Base class for SCPI server devices. The constructor takes a socket from the SocketProvider and
 * wraps it in the nested SCPIServerDeviceSocket. That socket hands each response either to a
 * thread blocked in sendCommandAndAwaitAnswer or, if none is waiting, to the device's virtual
 * processResponse for subclasses to handle. decomposeDelimetedString splits comma-separated
 * replies using one shared list.
 */
using System;
using System.Collections;
using System.IO;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Protocols.Scpi
{
	/// <summary> superclass for scpi based server devices.
	/// </summary>
	public class SCPIServerDevice : GaltaVan.LabAssistant.Server.Device.ServerDevice
	{
		
		protected SCPIServerDeviceSocket deviceSocket;
		
		protected ArrayList tmpDecomposeVector = new ArrayList();
		
		protected AbsTime startTime = AbsTime.Now;

        public class SCPIServerDeviceSocket : SCPISocket
		{
			internal SCPIServerDeviceSocket(SCPIServerDevice owner, ReceiverSocket receiver) : base(receiver)
			{
				this.owner = owner;
			}
			
            public override void senderFailed()
            {
            }

			/// <summary>sends command and awaits answer </summary>
			public string sendCommandAndAwaitAnswer(string command, int timeout)
			{
				try
				{
					// The flag is set before sending, so a reply that arrives before the Wait is
					// still captured, and the wait is skipped when processResponse has already
					// cleared the flag.
					response = null;
					isWaitingForResponse = true;

					sendCommand(command);
					lock(this)
					{
						if (isWaitingForResponse)
						{
							// Waits at most timeout milliseconds. On timeout, response is still
							// null, and null is returned.
							System.Threading.Monitor.Wait(this, timeout);
						}
					}

					// by now, the response should have been set
					return response;
				}
				catch (System.Threading.ThreadInterruptedException)
				{
					throw new IOException("Command was interrupted");
				}
				finally
				{
					// Clearing the flag in finally routes later responses to
					// owner.processResponse, even after a timeout or an interrupt.
					lock(this)
					{
						isWaitingForResponse = false;
					}
				}
			}

            protected override void processResponse(string _response)
            {
				lock(this)
				{
					// A response reaches the owner only when no caller is waiting; PulseAll wakes
					// the thread blocked in sendCommandAndAwaitAnswer.
					if (isWaitingForResponse)
					{
						response = _response;
						isWaitingForResponse = false;
						System.Threading.Monitor.PulseAll(this);
						return ;
					}
				}
				owner.processResponse(_response);
            }

            protected SCPIServerDevice owner;
			
			private bool isWaitingForResponse;
			private string response;
        }
		
		protected SCPIServerDevice(string idDeviceProduct, SocketProvider socketProvider) : base(idDeviceProduct, "Bleh" + idDeviceProduct, "")
		{
			ReceiverSocket receiver = socketProvider.getSocket();
			deviceSocket = new SCPIServerDeviceSocket(this, receiver);
		}
		
		protected void  Close()
		{
			deviceSocket.senderOpen(false);
		}
		
		public AbsTime getStartTime()
		{
			return startTime;
		}
		
		/// <summary>
		/// Decompose strings delimited by ',' and put
		/// them as an array.
		/// </summary>
		/// <param name="str"> The string
		/// </param>
		/// <returns> The array
		/// </returns>
		public string[] decomposeDelimetedString(string str)
		{
			// The lock serializes callers because they share tmpDecomposeVector. Example: "a,b,,c"
			// gives {"a","b","","c"}; a trailing comma adds no empty element ("a," gives {"a"}),
			// and an empty string gives an empty array.
			lock (tmpDecomposeVector)
			{
				tmpDecomposeVector.Clear();
				int strLen = str.Length;
				int i0 = 0;
				while (i0 < strLen)
				{
					int i1 = str.IndexOf(',', i0);
					if (i1 < 0)
					{
						i1 = str.Length;
					}
					string str2 = str.Substring(i0, (i1) - (i0));
					tmpDecomposeVector.Add(str2);
					i0 = i1 + 1;
				}
				string[] result = new string[tmpDecomposeVector.Count];
				int s = result.Length;
				// Copies the list into the array from the last index down to zero.
				while (--s >= 0)
				{
					result[s] = (string) tmpDecomposeVector[s];
				}
				return result;
			}
		}

		/// <summary>The client-specific method to process one response message from terminal. </summary>
		protected virtual void processResponse(string response)
		{
		}

		protected virtual SCPIServerDeviceSocket getDeviceSocket()
		{
			return deviceSocket;
		}

        protected override void ReportNameChanged(string name, string shortName)
        {
        }
	}
}
