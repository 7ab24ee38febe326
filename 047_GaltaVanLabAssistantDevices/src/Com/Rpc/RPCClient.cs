/*
 * Resolves the names of remote functions to numeric ids, and converts between remote and absolute
 * time for one connected device component. Name lookups go through a system function with id -3,
 * which returns an int16 id. `connectFunctions` first takes ids from the function id database held
 * in `ExtensiveRPCInfo`, and `uploadFunctionDatabase` stores the current ids back there for later
 * connections. The time methods forward to a `TimeSynchronizer` that only exists when the client
 * was built with a non-null `ExtensiveRPCInfo`. A hashtable holds any extra per-client values
 * under string keys.
 */
using System.Collections;
using System.IO;

using GaltaVan.Com;
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com;

using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public class RPCClient :RPC, RemoteDeviceComponent
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(RPCClient));

		ExtensiveRPCInfo extensiveRPCInfo;

		TimeSynchronizer absTimeSynchronizer;

		Hashtable additionalInfo = new Hashtable();

		/// <summary>
		/// Registers the name-lookup function under the fixed id -3. Its argument array is one
		/// empty type/name pair, and its int16 return type matches the `readInt16` used on every
		/// answer.
		/// </summary>
		private RPCClient(GaltaVan.Com.Socket.ReceiverSocket receiver): base(receiver, false)
		{
			SynchronRemoteFunction connectFunction = new SynchronRemoteFunction(
				"__connectFunction", 
				"int16",
				new string[]{"",""},
				null);
			connectFunction.id = -3;
			addSystemFunction(connectFunction);
		}

		protected RPCClient(GaltaVan.Com.Socket.ReceiverSocket receiver, 
			ExtensiveRPCInfo rpcInfo): this(receiver)
		{
			extensiveRPCInfo = rpcInfo;
			if(extensiveRPCInfo != null)
			{
				// The synchronizer starts from the remote start time in `rpcInfo`. With a null
				// `rpcInfo` it stays unset, so `toAbsTime`, `getDTDT`, `toRemoteTime` and
				// `updatePresent` need a client built with info.
				absTimeSynchronizer = new TimeSynchronizer(new AbsTime(rpcInfo.timeStart));
			}
		}

		public AbsTime toAbsTime(double relativeTime)
		{
			AbsTime absTime = absTimeSynchronizer.toAbsTime(relativeTime);
			return absTime;
		}

		public double getDTDT()
		{
			return absTimeSynchronizer.getDTDT();
		}

		public double toRemoteTime(AbsTime absTime)
		{
			return absTimeSynchronizer.toRemoteTime(absTime);
		}

		public void updatePresent(double time)
		{
			absTimeSynchronizer.updatePresent(time);
		}

		public ExtensiveRPCInfo getExtensiveRPCInfo()
		{
			return extensiveRPCInfo;
		}

		/// <summary>
		/// Does nothing without `ExtensiveRPCInfo`. Otherwise the next `connectFunctions` can take
		/// ids from this database instead of asking the device.
		/// </summary>
		public void uploadFunctionDatabase()
		{
			if(extensiveRPCInfo != null)
			{
				FunctionIdDatabase database = getFunctionIdDatabase();
				extensiveRPCInfo.setFunctionIdDatabase(database);
			}
		}

		public object getAdditionalInfo(string key)
		{
			return additionalInfo[key];
		}

		public bool hasAdditionalInfo(string key)
		{
			// A key stored with a null value counts as absent, the same as a key never set.
			return !(getAdditionalInfo(key) == null);
		}

		public void setAdditionalInfo(string key, object value)
		{
			additionalInfo[key] = value;
		}

		/// <summary>
		/// Looks up one name with a blocking call to function -3. It returns 0, the "unresolved"
		/// id, when the call raises an `RPCException` or the answer is too short.
		/// </summary>
		private int ConnectFunction(string functionName)
		{
			try 
			{
				BuildBuffer functionNameBuffer = new BuildBuffer();
				functionNameBuffer.appendString(functionName);
			
				ExtractBuffer answerBuffer = new ExtractBuffer();
				sendSynchronFuncId(-3, functionNameBuffer, answerBuffer);

				// sleep on answer
				int functionId = answerBuffer.readInt16();

				return functionId;
			} 
			catch(RPCException )
			{
				return 0;
			} 
			catch(EndOfStreamException ex)
			{
				Unexpected.exception(ex);
				return 0;
			}
		}

		/// <summary>
		/// Works in two passes. The first sends a lookup for every unresolved name without waiting.
		/// The second waits for each answer in order and reads its id. Slots left at 0 in
		/// `requestIds` had no request and are skipped.
		/// </summary>
		protected 
			override void connectFunctions()
		{
			try
			{
				int[] requestIds = new int[functions.Count];
				ExtractBuffer[] answerBuffers = new ExtractBuffer[functions.Count];

				FunctionIdDatabase database = null;
				if(extensiveRPCInfo != null) 
					database = extensiveRPCInfo.functionIdDatabase;

				for(int i = 0; i != functions.Count; ++i)
				{
					RPCFunction function =
						getFunctionAt(i);

					// Id 0 marks a function that is not yet resolved. Functions that already have
					// an id, such as the -3 system function, and unnamed ones are left as they
					// are.
					if(function.id == 0 && function.name != null)
					{
						if(database != null) 
						{
							int id = database.getIdFunction(function.name);
							// A database result of 0 means the name is unknown there, so the code
							// falls through to a remote lookup.
							if(id != 0) 
							{
								function.id = id;
								continue;
							}
						}

						BuildBuffer functionNameBuffer = new BuildBuffer();
						functionNameBuffer.appendString(function.name);

						answerBuffers[i] = new ExtractBuffer();

						// send request
						requestIds[i] = initiateSynchronFuncId(
							-3, 
							functionNameBuffer, 
							answerBuffers[i]);
					}
				}


				for(int i = 0; i != functions.Count; ++i)
				{
					if(requestIds[i] != 0) 
					{
						awaitAnswer(requestIds[i]);
						ExtractBuffer answerBuffer = answerBuffers[i];
						int functionId = answerBuffer.readInt16();
						RPCFunction function = getFunctionAt(i);
						function.id = functionId;
					}
				}
			}
			catch(RPCException)
			{
			}
			catch(EndOfStreamException ex)
			{
				// An exception stops the second pass. Functions resolved before it keep their ids,
				// and the rest stay at 0.
				dbgLogger.Error("Caught exception when trying to connect functions", ex);
			}
		}
	}
}
