using System;
using System.Collections;
using System.Threading;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Com.Rpc;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Server.Device;
using Renbenex.Devices.I2C;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {
	/// <summary>
	/// Monitor the Accessory bus for new devices. The monitor sends q and u commands and checks the responses
	/// find out which devices that are present on the bus. New devices are created by using these infodata.
	/// </summary>
	/// <remarks>
	/// This Monitor should be opened when at least one accessory is connected. It should be closed when no accessories is connected to avoid heavy
	/// communication bus load when no accessories is present.
	/// 
	/// </remarks>
	public class AccBoxMonitor {
		
		/// <summary>
		/// The number of empty responses received before the monitor automatically close itself.
		/// </summary>
		private const int NumEmptiesBeforeClose = 2;

		private AccBoxSocket accBoxSocket;
		private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(AccBoxMonitor));

		/// <summary>
		/// Shared by every monitor. Type identifiers must be registered before a monitor is built,
		/// because the constructor copies the list only once.
		/// </summary>
		private static ArrayList identifiers = new ArrayList();

		private class TypeIdentifier {
			internal char identifier;
			internal Type unitClass;

			internal TypeIdentifier(char identifier, Type unitClass) {
				this.identifier = identifier;
				this.unitClass = unitClass;
			}
		}

		public static void registerTypeIdentifier(char identifier, Type unitClass) {
			identifiers.Add(new TypeIdentifier(identifier, unitClass));
		}

		private ArrayList listeners = new ArrayList();
		private ArrayList typeMonitors = new ArrayList();
		private ArrayList rawSocketMonitors = new ArrayList();
		private bool isOpen;
		private bool hasHadUnits;
		private int nEmpties;


		internal AccBoxMonitor(ReceiverSocket binarySocket, AccBoxInfo accBoxInfo) {
			accBoxSocket = new AccBoxSocket(binarySocket, accBoxInfo);

			for (int i = 0; i < identifiers.Count; i++) {
				TypeIdentifier typeInfo = (TypeIdentifier) identifiers[i];
				addTypeMonitor(typeInfo.identifier, typeInfo.unitClass);
			}
		}

		public void Open() {
			if (isOpen)
				throw new InvalidOperationException("Cannot open an already opened AccBoxMonitor");

			// The socket is opened before the first query, and hasHadUnits resets so the closing
			// log reflects this session only.
			accBoxSocket.open();
			isOpen = true;
			hasHadUnits = false;
			queryUnits();
		}

		public void Close() {
			if (!isOpen)
				throw new InvalidOperationException("Cannot close an AccBoxMonitor which is not Opened");

			// Handlers are copied first, so a concurrent unsubscribe cannot null the field between
			// the check and the call. They run before the socket closes.
			EventHandler handles = closing;

			if (handles != null)
				handles(this, EventArgs.Empty);

			accBoxSocket.close();
			isOpen = false;
		}

		public event EventHandler Closing {
			add {
				EventHandler oldHandlers;
				// Lock-free subscribe: it retries until no other thread changed the handler list
				// between the read and the swap.
				do {
					oldHandlers = closing;
					EventHandler newHandlers = (EventHandler)Delegate.Combine(oldHandlers, value);
#pragma warning disable 420
					if (oldHandlers == Interlocked.CompareExchange(ref closing, newHandlers, oldHandlers))
#pragma warning restore 420
						break;
				} while (true);

			}
			remove {
				EventHandler oldHandlers;
				do {
					oldHandlers = closing;
					EventHandler newHandlers = (EventHandler)Delegate.Remove(oldHandlers, value);
#pragma warning disable 420
					if (oldHandlers == Interlocked.CompareExchange(ref closing, newHandlers, oldHandlers))
#pragma warning restore 420
						break;
				} while (true);
			}
		}

		private EventHandler closing;

		/// <summary>
		/// Calls the Close method if no device is found.
		/// </summary>
		/// <returns>
		/// True if the accbox was closed.
		/// </returns>
		public bool CloseIfEmpty() {
			// Do not report empty if not yet open
			if (!isOpen) {
				nEmpties = 0;
				return false;
			}

			for (int i = 0; i < typeMonitors.Count; i++) {
				DeviceTypeMonitor typeMonitor = (DeviceTypeMonitor)typeMonitors[i];
				if (typeMonitor.MayHaveConnectedUnits) {
					nEmpties = 0;
					if (typeMonitor.HasHadUnits)
						hasHadUnits = true;
					return false;
				}
			}

			for (int i = 0; i < rawSocketMonitors.Count; i++) {
				IRawSocketMonitor monitor = (IRawSocketMonitor)rawSocketMonitors[i];

				if (monitor.MayHaveConnectedUnits) {
					nEmpties = 0;
					if (monitor.HasHadConnectedUnits)
						hasHadUnits = true;

					return false;
				}

			}

			// Post-increment: with NumEmptiesBeforeClose = 2, calls one and two return false and
			// the third empty call closes.
			if (nEmpties++ < NumEmptiesBeforeClose)
				return false;

			// Has been empty 3 times in a row...
			if (hasHadUnits)
				dbgLogger.Warn("Shutting down AccBoxMonitor because of lost connection");
			else
				dbgLogger.Info("Shutting down AccBoxMonitor because no unit could be found");

			Close();
			return true;
		}

		private DeviceTypeMonitor getTypeMonitorAt(int index) {
			return (DeviceTypeMonitor)typeMonitors[index];
		}

		/// <summary>
		/// Query all units using quick info 'q' and unit info 'u'.
		/// </summary>
		private void queryUnits() {
			// Send quick info and unit info to find out units present
			for (int i = 0; i < typeMonitors.Count; i++) {
				getTypeMonitorAt(i).queryUnits();
			}
		}

		/// <summary>
		/// Create a new type monitor
		/// </summary>
		///<param name="tag">The accessory board tag that shall be monitored by this device type monitor</param>
		///<param name="unitClass">The unit that shall be instantiated</param>
		internal void addTypeMonitor(Char tag, Type unitClass) {
			DeviceTypeMonitor typeMonitor = new DeviceTypeMonitor(accBoxSocket, tag, unitClass);
			typeMonitors.Add(typeMonitor);
		}

		internal void AddRawSocketMonitor(IRawSocketMonitor rawSocketMonitor) {
			rawSocketMonitors.Add(rawSocketMonitor);
		}

		internal void RemoveRawSocketMonitor(IRawSocketMonitor rawSocketMonitor) {
			rawSocketMonitors.Remove(rawSocketMonitor);
		}

		internal AccBoxSocket AccBoxSocket {
			get {
				return accBoxSocket;
			}
		}

	}
}
