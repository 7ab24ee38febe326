/*
 * Keeps a serialized copy of the device's calibration data in the calorimeter's flash, and tracks
 * whether that copy matches the local calibration. Every flash transfer runs as a job on one
 * SequentialWorker: FlashWriter builds and uploads an image, FlashSyncReader re-reads the flash
 * sync ID and time into this object's fields, FlashReader copies flash contents back into the
 * device data, and FlashStringReader only fills the string cache. Callers on other threads read
 * the shared fields flashValid, flashStrGuidSync, flashTimeSync and the cached flash string after
 * waiting for the queue to drain. Transfer recommendations come from comparing those fields with
 * the sync info stored under persistentData.publicData.flashInfo.
 */
using System;
using System.Text;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Com;
 
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Owns the worker thread and the cached view of the flash; every nested job class reaches back
	/// into it through its owner reference.
	/// </summary>
	public class FlashManager
	{
		#region Construction
		/// <summary>
		/// Start must be called before any other operation, because it is what starts the worker
		/// that runs every queued job.
		/// </summary>
		public FlashManager(CalorimeterSupervisorServer server)
		{
			this.server=server;
		}
		#endregion	// Construction

		#region Public Interface
		/* One-time initialization */
		internal void Start()
		{
			/* The flash data is not uploaded on startup. */

			FlashSyncReader flashSyncReader=new FlashSyncReader(this);
			// The sync read is queued before the worker starts, so it is the first job to run once
			// the thread is up.
			worker.PostJob(new EventHandler(flashSyncReader.Run), EventArgs.Empty);

			worker.Start(System.Threading.ThreadPriority.Lowest, true, "Flash Manager");
		}
		
		/// <summary>
		/// Blocks the caller until every queued job has run. Setting accelerate lets a pending
		/// FlashSyncReader skip its half-second throttle sleeps, so the wait is not stretched by up
		/// to five seconds per chunk. The flag is cleared afterwards so later background syncs are
		/// throttled again.
		/// </summary>
		private void WaitTillQueueEmpty()
		{
			lock(worker)
			{
				accelerate=true;
				worker.WaitTillQueueEmpty();
				accelerate=false;
			}
		}
		
		/* All client viewable operations should be initiated with this method */
		internal void UploadCalibrationDataToFlash()
		{
			// Holding SyncRoot queues the writer and the follow-up sync read as one pair, so no
			// other caller's job can land between them.
			lock(worker.SyncRoot)
			{
				FlashWriter uploader=new FlashWriter(this);
				worker.PostJob(new EventHandler(uploader.Run), EventArgs.Empty);

				// The writer clears the string cache before it transfers, so this read fetches the
				// new image from the device and updates flashStrGuidSync and flashTimeSync to the
				// IDs just written.
				FlashSyncReader sync=new FlashSyncReader(this);
				worker.PostJob(new EventHandler(sync.Run), EventArgs.Empty);
			}
		}

		/* All download operations should be initiated through this function */
		internal void DownloadCalibrationDataFromFlash()
		{
			// Unlike upload, no sync read follows, because FlashReader updates the flash sync
			// fields itself.
			FlashReader downloader=new FlashReader(this);
			worker.PostJob(new EventHandler(downloader.Run), EventArgs.Empty);
		}

		internal void TrigUpload()
        {
			/* Flash manager doesnt trigable work */
		}

		/* wait until up to date */
		/* AllowIgnore determines whether to treat a device flagged as ignore-pending as canonical */
		internal FlashInfo GetFlashTransferRecommendation(bool allowIgnore)
		{
			// Waits for queued transfers first, so the flash fields compared below reflect the
			// last finished read or write.
			WaitTillQueueEmpty();

			DataSet root=server.device.CalData;
			DataSet persInfo=root.getDataSet("persistentData.publicData.flashInfo");
			string guidSyncDevice=persInfo.getString("guidSync");
			persInfo.GetTime("timeSync");
			AbsTime timeLastCalibrationDevice=persInfo.GetTime("timeLastCalibration");
			string guidSyncIgnoreDevice=persInfo.getString("guidSyncIgnore");
			// Example: FlagIgnore stored "<Empty>" while the flash sync ID was null. The marker is
			// mapped back to null, String.Equals(null, null) is true, and Ignore is returned. A
			// stored value of null means nothing was flagged, and the check is skipped.
			if(allowIgnore&&guidSyncIgnoreDevice!=null)
			{
				string strGuidSyncIgnoreDevice;
				if(guidSyncIgnoreDevice.Equals(StrGuidEmpty))
					strGuidSyncIgnoreDevice=null;
				else
					strGuidSyncIgnoreDevice=guidSyncIgnoreDevice;

				if(String.Equals(strGuidSyncIgnoreDevice, flashStrGuidSync))
					return new FlashInfo(FlashTransferRecommendation.None, FlashState.Ignore);
			}
			
			// flashValid is false until a sync read or download succeeds, and a failed sync read
			// resets it to false.
			if(!flashValid)
				return new FlashInfo(FlashTransferRecommendation.None, FlashState.Invalid);

			VectorValue flashCalibration=root.getVector("persistentData.privateData.temperatureCalibrationVector");
			bool hasLocalCalibration=flashCalibration.Count>0;

			// hasLocalCalibration decides only this branch. EditAndSend is suggested only when the
			// flash contents are unknown and the device holds no temperature calibration entries.
			if(flashStrGuidSync==null||!flashTimeSync.Valid)
			{
				/* In this case, we don't know what's in the flash (has never been read from the flash, or the flash can't be accessed) */
				if(!hasLocalCalibration)
					return new FlashInfo(FlashTransferRecommendation.EditAndSend, FlashState.NA);
				else
					return new FlashInfo(FlashTransferRecommendation.None, FlashState.NA);
			}
			
			// Example: the flash and device sync IDs match. If timeLastCalibration is undefined,
			// as after a download, or is earlier than flashTimeSync, the result is UpToDate. A
			// later local calibration time gives Send and UpdateAvailable.
			bool flashDataMatchesDevice=String.Equals(flashStrGuidSync, guidSyncDevice);
			if(flashDataMatchesDevice)
			{
				/* Check to see if the device has been written since the last upload by default. */
				if(!timeLastCalibrationDevice.Valid ||timeLastCalibrationDevice<flashTimeSync)
					return new FlashInfo(FlashTransferRecommendation.None, FlashState.UpToDate);
				else
					return new FlashInfo(FlashTransferRecommendation.Send, FlashState.UpdateAvailable);
			}
			else
			{
				// The IDs differ here. With no device sync ID, the device has never synced, and
				// its last-calibration time tells whether it has any data of its own.
				if(guidSyncDevice==null)
				{
					if(!timeLastCalibrationDevice.Valid)
						return new FlashInfo(FlashTransferRecommendation.EditAndSend, FlashState.NoDeviceData);
					else
						return new FlashInfo(FlashTransferRecommendation.None, FlashState.LocalData);
				}
				else	// No longer comparing to flash since there is now device calibration data
				{
					return new FlashInfo(FlashTransferRecommendation.None, FlashState.FlashReplaced);
				}
			}
		}

		/* Null (placeholder) is returned if threads could not be waited upon */
		internal FlashInfo PeekFlashTransferRecommendation(bool allowIgnore)
		{
			// Only a quick check. If jobs are pending, this returns null instead of blocking.
			// Otherwise the full method runs, and its own wait returns at once unless a job was
			// queued in the meantime.
			lock(worker)
			{
				if(!worker.IsQueueEmpty)
					return null;
			}

			return GetFlashTransferRecommendation(allowIgnore);
		}

		/// <summary>
		/// Records the current flash sync ID as ignored, so GetFlashTransferRecommendation(true)
		/// reports Ignore until an upload or download clears guidSyncIgnore. A null ID is stored as
		/// the "&lt;Empty&gt;" marker, because a stored null means nothing is flagged.
		/// </summary>
		internal void FlagIgnore()
		{
			string guidSync=flashStrGuidSync;
			if(guidSync==null)
				guidSync=StrGuidEmpty;

			DataSet root=server.device.CalData;
			root.setString("persistentData.publicData.flashInfo.guidSyncIgnore", guidSync);
		}
		#endregion	// Public Interface

		#region First Level Internal
		/* The following two accessors are used for displaying a string rep of the cal data in the debug dialog. */
		internal string GetFlashStringRep()
		{
			// SyncRoot keeps other callers from queuing jobs between the two waits, so the string
			// read posted here is the job this call waits for.
			lock(worker.SyncRoot)
			{
				WaitTillQueueEmpty();

				// The cache is filled by any reader that passes cache=true, and it is cleared by
				// FlashWriter before each upload. Without a cache, a string-only read is queued
				// and awaited.
				if(!hasFlashString)
				{
					FlashStringReader stringReader=new FlashStringReader(this);
					worker.PostJob(new EventHandler(stringReader.Run), EventArgs.Empty);

					WaitTillQueueEmpty();
				}
				
				return flashString;
			}
		}
		
		/// <summary>
		/// Builds the image that an upload would write now, but reuses the stored sync ID and time
		/// instead of generating new ones. Nothing is sent to the device and no state changes.
		/// </summary>
		internal string GetWouldBeFlashStringRep()
		{
			/* This one doesn't set the new guid sync ID */
			FlashData flashData=BuildFlashData(false);
			return flashData.StringRep;
		}
		#endregion

		#region Flash Data Construction
		/* Public data entries that are copied to the flash, in order */
		private static readonly string[] FlashPublicDataKeys=new string[]
		{
			"calorimeterType",
			"ampoulePeltierType",
			"slowRegulationPID",
			"regulationData",
			"adCoefficients.loGainData",
			"heaterAdData",
			"dynamicCorrection",
			"feedbackDynamicCorrection",
			"filterData",
			"regulationMethodData",
			"regulationFilterData",
			"peltierRegulationData",
			"pressureSensor",
			"ampoulePressureSensor"
		};

		/* Builds the flash image; a new sync ID and time are generated only if newGuid is set */
		private FlashData BuildFlashData(bool newGuid)
		{
			// The image is a DataSet named "data" holding flashInfo, the cloned temperature
			// calibration vector, the listed public entries and a tempCalData set, serialized to a
			// string.
			DataSet root=server.device.CalData;
			VectorValue tempCalVec=root.getVector("persistentData.privateData.temperatureCalibrationVector");
			DataSet flashRoot=new DataSet();

			Guid guidSync=Guid.Empty;
			AbsTime timeSync=AbsTime.Undefined;
			if(newGuid)
			{
				guidSync=Guid.NewGuid();
				timeSync=AbsTime.Now;
			}
			else
			{
				string strGuidSync=root.getString("persistentData.publicData.flashInfo.guidSync");
				if(strGuidSync!=null)
					guidSync=new Guid(strGuidSync);

				timeSync=root.GetTime("persistentData.publicData.flashInfo.timeSync");
			}

			if(guidSync!=Guid.Empty)
				flashRoot.setString("flashInfo.guidSync", guidSync.ToString());
			else
				flashRoot.setString("flashInfo.guidSync", null);
			flashRoot.SetTime("flashInfo.timeSync", timeSync);

			// Values are cloned because addValue attaches them to the new flash tree, and the
			// device's own values must stay in place.
			flashRoot.addValue((Value)tempCalVec.Clone(), "temperatureCalibrationVector");
			foreach(string key in FlashPublicDataKeys)
				flashRoot.addValue((Value)root.getValue("persistentData.publicData."+key).Clone(), key);

			// These two vectors are stored as strings, and FlashReader's TransferTempCalVec parses
			// them back into vectors.
			DataSet tempCalData=root.getDataSet("persistentData.privateData.temperatureCalibration");
			DataSet flashTempCalData=flashRoot.addDataSet(null, "tempCalData");
			flashTempCalData.setString("uHeatsinkOffset", TemperatureRangeCalibrationDefs.GetCalibrationVecStringRep(tempCalData.getVector("uHeatsinkOffset")));
			flashTempCalData.setString("adOffset", TemperatureRangeCalibrationDefs.GetCalibrationVecStringRep(tempCalData.getVector("adOffset")));

			StringDatasetOutputStream stream=new StringDatasetOutputStream();
			flashRoot.write(stream, PlainWriteContext.WriteContext, "data", null);

			return new FlashData(stream.ToString(), guidSync, timeSync);
		}
		#endregion	// Flash Data Construction
		
		#region Flash Data
		/// <summary>
		/// Bundles the serialized image with the sync ID and time used to build it, so FlashWriter
		/// can store exactly those values after a successful upload.
		/// </summary>
		private struct FlashData
		{
			#region Construction
			internal FlashData(string strRep, Guid guidSync, AbsTime timeSync)
			{
				this.strRep=strRep;
				this.guidSync=guidSync;
				this.timeSync=timeSync;
			}
			#endregion
			
			#region Public Interface
			internal string StringRep { get { return strRep; } }
			internal Guid GuidSync { get { return guidSync; } }
			internal AbsTime TimeSync { get { return timeSync; } }
			#endregion
			
			#region Fields
			string strRep;
			Guid guidSync;
			AbsTime timeSync;
			#endregion
		}
		#endregion	// Flash Data

		#region Async Flash Operations

		#region FlashWriter
		/// <summary>
		/// Upload job. It builds a new image with a fresh sync ID, fits it within FlashSize, sends
		/// it in chunks, and records the new sync info locally only after the transfer finishes.
		/// </summary>
		private class FlashWriter
		{
			#region Construction
			internal FlashWriter(FlashManager owner)
			{
				this.owner=owner;
			}
			#endregion // Construction

			#region Private
			private FlashManager owner;

			/// <summary>
			/// Reports a failed upload to the device implementation with a short reason.
			/// </summary>
			private void ReportError(string msg)
			{
				owner.server.device.DeviceImpl.ReportUploadedCalibrationDataToFlash(false, msg);
			}
			#endregion	// Private
		
			#region Internal
			/* Only operation supported */
			internal void Run(object sender, EventArgs e)
			{
				/* Not high reliability */
				try
				{
					DataSet calData=owner.server.device.CalData;

					try
					{
						// A new sync ID and time are generated here, so every upload gives the
						// flash a new identity.
						FlashData flashData=owner.BuildFlashData(true);
						Guid guidSync=flashData.GuidSync;
						AbsTime timeSync=flashData.TimeSync;
						string flashString=flashData.StringRep;
						// Compression is tried only when the plain text is too long. An image that
						// still exceeds FlashSize after compressing is rejected before anything is
						// sent.
						if(flashString.Length>FlashSize)
						{
							flashString=FlashCompressor.Compress(flashString);
						}

						if(flashString.Length>FlashSize)
						{
							ReportError("Calibration data too long to fit in flash");
							return;
						}
						
						/* Mark the stored flash data as invalid */
						owner.hasFlashString=false;
						owner.flashString=null;
						
						/* Transfer data */
						TAM4CalorimeterRPC rpc=owner.server.calorimeterRPC;
						// Example: a 200-character image is sent as chunks of 80, 80 and 40
						// characters between BeginAdditionalData and EndAdditionalData.
						int offset=0;
						int length=flashString.Length;
						rpc.BeginAdditionalData(offset, length);
									
							int written=0;
							while(written<length)
							{
								int writeLength=length-written;
								
								if(writeLength>MaxFlashChunkLength)
									writeLength=MaxFlashChunkLength;

								rpc.AddAdditionalData(flashString.Substring(written, writeLength));

								written+=writeLength;
							}
						
						rpc.EndAdditionalData();
						
						/* Update our info */
						DataSet transferInfo=calData.getDataSet("persistentData.publicData.flashInfo");
						// The three fields are updated under one write lock, so readers never see
						// the new guidSync next to an old timeSync. Clearing guidSyncIgnore drops
						// any earlier ignore flag.
						using(transferInfo.Lock(LockType.WRITE))
						{
							transferInfo.setString("guidSync", guidSync.ToString());
							transferInfo.setTime("timeSync", timeSync.ToDouble());
							transferInfo.setString("guidSyncIgnore", null);
						}
						
						owner.server.device.DeviceImpl.ReportUploadedCalibrationDataToFlash(true, "Succeeded");

						owner.server.device.ActionSuccess("Calibration data successfully written to flash");
					}
					catch(DataSetException exc)
					{
						ReportError("DataSetException was thrown");
					
						owner.server.device.ActionFailure("Failed to write data to flash.", exc);
					}
				}
				catch(Exception exc)
				{
					ReportError("An unexpected exception was thrown");
				
					owner.server.device.ActionFailure("Failed to write data to flash.", exc);
				}
			}
			#endregion
		}
		#endregion	// FlashWriter

		#region Base Flash Reader
		/// <summary>
		/// Shared chunked reader for the flash. Subclasses can override CheckAbort, which runs
		/// after each chunk.
		/// </summary>
		private class FlashReaderBase
		{
			#region Construction
			internal FlashReaderBase(FlashManager owner)
			{
				this.owner=owner;
			}
			#endregion	// Construction

			#region Protected
			protected FlashManager owner;

			/* Derive for ability to abort */
			protected virtual bool CheckAbort() { return false; }
			/* This function is usable by derived classes */
			protected string ReadFlashString(bool cache)
			{
				// With cache set, an already cached string is returned without any device traffic.
				if(cache && owner.hasFlashString)
					return owner.flashString;
				
				/* Transfer it */
				TAM4CalorimeterRPC rpc=owner.server.calorimeterRPC;
				int offset=0;						
				StringBuilder flashString=new StringBuilder();
				int length=0;
				string flashChunk;
				do
				{
					// Each read asks for at most 80 characters and never past FlashSize. The loop
					// ends when a chunk comes back shorter than 80 or FlashSize is reached.
					// Example: 170 stored characters are read as 80, 80 and 10.
					int copyLength=Math.Min(MaxFlashChunkLength, FlashSize-length);
					flashChunk=rpc.ReadAdditionalData(offset, length, copyLength);
					flashString.Append(flashChunk);
					length+=flashChunk.Length;

					if(CheckAbort())
						throw new ActionAbortedException();
				}
				while(flashChunk.Length>=MaxFlashChunkLength && length<FlashSize);
				
				string flashData=flashString.ToString();
				// Decompress runs on every read, because the writer compresses only images that
				// exceed FlashSize.
				flashData=FlashCompressor.Decompress(flashData);

				if(cache)
				{
					owner.flashString=flashData;
					owner.hasFlashString=true;
				}

				return flashData;
			}

			/// <summary>
			/// Zero-length contents raise EmptyFlashException. Text that does not parse to a
			/// DataSet raises DataSetException.
			/// </summary>
			protected DataSet ReadFlashData()
			{
				string flashString=ReadFlashString(true);
				if(flashString.Length==0)
					throw new EmptyFlashException();
				
				NamedValue valueRep;
				using(StringDatasetInputStream stream=new StringDatasetInputStream(flashString))
				{
					valueRep=DataTypeManager.readValue(stream);
					if(valueRep==null || !(valueRep.Value is DataSet))
						throw new DataSetException("Failed to parse flash data");
				}
				
				DataSet flashData=(DataSet)valueRep.Value;
				return flashData;
			}
			#endregion Protected
		}
		#endregion	// Base Flash Reader
		
		#region FlashSyncReader
		/// <summary>
		/// Background job that refreshes only the manager's flash fields and never touches the
		/// device calibration data. Its chunk reads are throttled, unless a caller is waiting for
		/// the queue.
		/// </summary>
		private class FlashSyncReader : FlashReaderBase
		{
			#region Construction
			internal FlashSyncReader(FlashManager owner) : base(owner)
			{
			}
			#endregion	// Construction

			#region Private
			EventSemaphore eventDone=new EventSemaphore(false);
			#endregion	// Private
			#region Protected
			/// <summary>
			/// Never aborts, and serves only as a delay. After each chunk it sleeps in half-second
			/// steps, up to five seconds, and returns early once accelerate is set.
			/// </summary>
			protected override bool CheckAbort()
			{
				for(int i=0; i<10; i++)
				{
					if(owner.accelerate)
						return false;

					System.Threading.Thread.Sleep(TimeSpan.FromSeconds(0.5));
				}
			
				return false;
			}
			#endregion	// Protected
			#region Internal
			internal void Run(object sender, EventArgs e)
			{
				try
				{
					// flashValid is cleared first, so any failure below leaves the flash marked
					// invalid.
					owner.flashValid=false;
					DataSet flashRoot=ReadFlashData();

					// The shared fields are updated under the server's lock, so other threads
					// reading them see a consistent state.
					using(owner.server.SyncRoot.Lock())
					{
						owner.flashValid=true;

						/* Success is a guide to valid, but only if there is sync information */
						if(flashRoot.exists("flashInfo.guidSync"))
						{
							string strGuidSync=flashRoot.getString("flashInfo.guidSync");
							AbsTime timeSync=flashRoot.GetTime("flashInfo.timeSync");
						
								owner.flashStrGuidSync=strGuidSync;
								owner.flashTimeSync=timeSync;
						}
					}
				}
				catch(Exception)
				{
					return;
				}
				finally
				{
					eventDone.SetLasting();
				}
			}
			#endregion
		}
		#endregion
		
		#region FlashStringReader
		/// <summary>
		/// Fills the string cache for GetFlashStringRep and does not parse the contents.
		/// </summary>
		private class FlashStringReader : FlashReaderBase
		{
			#region Construction
			internal FlashStringReader(FlashManager owner) : base(owner)
			{
			}
			#endregion	// Construction
			#region Internal
			internal void Run(object sender, EventArgs e)
			{
				ReadFlashString(true);
			}
			#endregion
		}
		#endregion

		#region FlashReader
		/// <summary>
		/// Download job. It parses the flash image and copies its values into the device's
		/// calibration data, adopting the flash sync info.
		/// </summary>
		private class FlashReader : FlashReaderBase
		{
			#region Construction
			internal FlashReader(FlashManager owner) : base(owner)
			{
			}
			#endregion	// Construction

			#region Private
			private void ReportError(string msg)
			{
				owner.server.device.DeviceImpl.ReportDownloadedCalibrationDataFromFlash(false, msg);
			}
			
			/// <summary>
			/// Copies values between two DataSets. A value is copied only where both keys exist and
			/// have the same runtime type, and it is set into the existing destination object, not
			/// replaced.
			/// </summary>
			private class Transferrer
			{
				/* Helper class for transferring values from data set to
				   another. */
				#region Construction
				internal Transferrer(DataSet src, DataSet dst)
				{
					this.src=src;
					this.dst=dst;
				}
				#endregion	// Construction
				#region Public Interface
				internal DataSet Destination { get { return dst; } }
					
				/// <summary>
				/// Returns false when either key is missing or the types differ. A nested DataSet
				/// is merged key by key, and true is returned even if none of its entries matched.
				/// Any other value type throws NotImplementedException.
				/// </summary>
				internal bool Transfer(string srcKey, string dstKey)
				{
					/* Returns true if transfer was successful */
					
					if(!dst.exists(dstKey))
						return false;
					
					Value dstValue=dst.getValue(dstKey);

					if(!src.exists(srcKey))
						return false;
					
					Value srcValue=src.getValue(srcKey);
					
					if(srcValue.GetType()!=dstValue.GetType())
						return false;
					
					if(srcValue is FloatValue)
					{
						((FloatValue)dstValue).Set(((FloatValue)srcValue).Get());
						return true;
					}
					else if(srcValue is IntegerValue)
					{
						((IntegerValue)dstValue).Set(((IntegerValue)srcValue).Get());
						return true;
					}
					else if(srcValue is BooleanValue)
					{
						((BooleanValue)dstValue).Set(((BooleanValue)srcValue).Get());
						return true;
					}
					else if(srcValue is StringValue)
					{
						((StringValue)dstValue).Set(((StringValue)srcValue).Get());
						return true;
					}
					else if(srcValue is DataSet)
					{
						/* This isn't strictly equivalent, but it is expected this one is added to the other, not replace it. */
						TransferAll(srcKey, dstKey);
						return true;
					}
					else
						throw new NotImplementedException("Transfer of values of type \""+srcValue.GetType().ToString()+"\" not implemented");
				}
				
				internal bool Transfer(string key)
				{
					return Transfer(key, key);
				}
				
				/// <summary>
				/// Copies every source key of the same name. Keys missing in the destination are
				/// skipped, and the result is true if at least one key was copied.
				/// </summary>
				internal bool TransferAll()
				{
					string[] keys=src.getKeys();
					bool ret=false;
					for(int i=0; i<keys.Length; i++)
					{
						string key=keys[i];
						bool transfered=Transfer(key);
						ret=ret || transfered;
					}

					return ret;
				}
				
				internal bool TransferAll(string srcKey, string dstKey)
				{
					// Returns false when either side is missing or is not a DataSet. Otherwise the
					// child sets are merged, and true is returned regardless of how many entries
					// were copied.
					DataSet subDst=dst.getValueWeak(dstKey) as DataSet;
					if(subDst==null)
						return false;
					
					DataSet subSrc=src.getValueWeak(srcKey) as DataSet;
					if(subSrc==null)
						return false;

					Transferrer subTransfer=new Transferrer(subSrc, subDst);
					subTransfer.TransferAll();
					return true;
				}
				
				internal void TransferAll(string key)
				{
					TransferAll(key, key);
				}
				#endregion	// Public Interface
				#region Data
				DataSet src, dst;
				#endregion	// Data
			}

			private void Transfer(DataSet src, DataSet dst, string srcKey, string dstKey)
			{
				Transferrer transferer=new Transferrer(src, dst);
				transferer.Transfer(srcKey, dstKey);
			}
			
			private void TransferAll(DataSet src, DataSet dst)
			{
				Transferrer transferer=new Transferrer(src, dst);
				transferer.TransferAll();
			}
			
			/// <summary>
			/// The flash stores these vectors as strings, as BuildFlashData writes them. The string
			/// is parsed and replaces the destination's contents. A missing key or a non-string
			/// source leaves the destination unchanged.
			/// </summary>
			private void TransferTempCalVec(DataSet src, DataSet dst, string key)
			{
				if(!src.exists(key) || !dst.exists(key))
					return;

				/* Check for valid key in the source */
				VectorValue dstVec=dst.getVector(key);
				Value srcValueRaw=src.getValue(key);

				if(srcValueRaw is StringValue)
				{
					string strRep=((StringValue)srcValueRaw).Get();

					VectorValue t=TemperatureRangeCalibrationDefs.GetStringRepCalibrationVec(strRep);
					
					dstVec.Clear();
					
					for(int i=0; i<t.Count; i++)
						dstVec.Add(t[i]);
				}
				else
					return; // Can't transfer vectors or other dataset values
			}
			#endregion	// Private
			
			#region Internal
			/* One-time init is not performed during this message */
			internal void Run(object sender, EventArgs e)
			{
				try
				{
					DataSet root=owner.server.device.CalData;
					
					try
					{
						/* Assume humpty-dumpty just fell off the wall (start overwriting) after this point, for better or only worse */
						
						DataSet flashRoot;
						
						try
						{
							// Reading happens before any device value is changed, so an unreadable
							// or empty flash fails without altering local data.
							flashRoot=ReadFlashData();
						}
						catch(Exception)
						{
							ReportError("Could not parse flash data");
		
							/* If it could not be read, then it was probably corrupted in the transfer, or the flash was blank. */
							owner.server.device.ActionFailure("Failed to parse calibration data read from flash.");
							return;
						}
						
						AbsTime timeSync=AbsTime.Undefined;
						// timeSync stays undefined when the flash has none, and it is stamped
						// below as the last-calibration time of each restored block.
						if(flashRoot.isDefined("flashInfo.timeSync"))
							timeSync=flashRoot.GetTime("flashInfo.timeSync");
						
						/* It is assumed that none of the public data will ever cause a device exception like divide by zero. */
						Transferrer transferrer=new Transferrer(flashRoot, root.getDataSet("persistentData.publicData"));
						// These keys mirror FlashPublicDataKeys. The first two are scalars and are
						// copied directly, while the rest are DataSets merged into the existing
						// public data.
						transferrer.Transfer("calorimeterType");
						transferrer.Transfer("ampoulePeltierType");
						transferrer.TransferAll("slowRegulationPID");
						transferrer.TransferAll("regulationData");
						transferrer.TransferAll("adCoefficients.loGainData");
						transferrer.TransferAll("heaterAdData");
						transferrer.TransferAll("dynamicCorrection");
						transferrer.TransferAll("feedbackDynamicCorrection");
						transferrer.TransferAll("filterData");
						transferrer.TransferAll("regulationMethodData");
						transferrer.TransferAll("regulationFilterData");
						transferrer.TransferAll("peltierRegulationData");
						transferrer.TransferAll("pressureSensor");
						transferrer.TransferAll("ampoulePressureSensor");
						
						DataSet srcCalData=flashRoot.getDataSet("tempCalData");
						DataSet dstCalData=root.getDataSet("persistentData.privateData.temperatureCalibration");
						TransferTempCalVec(srcCalData, dstCalData, "uHeatsinkOffset");
						TransferTempCalVec(srcCalData, dstCalData, "adOffset");
						
						
						VectorValue flashTempCalVec=flashRoot.getVector("temperatureCalibrationVector");
						
						/* The data is stored here for rudimentary recovery */
						VectorValue deviceTempCalVec=root.getVector("persistentData.privateData.temperatureCalibrationVector");
						// The device vector is replaced wholesale under a write lock, so it ends
						// up equal to the flash vector, including empty when the flash vector is
						// empty.
						using(deviceTempCalVec.Lock(LockType.WRITE))
						{
							deviceTempCalVec.Clear();
							
							for(int i=0; i<flashTempCalVec.Count; i++)
							{
								deviceTempCalVec.Add(flashTempCalVec[i]);
							}
						}
						
						// Only the last entry of the calibration vector is used to restore heater,
						// A/D and dynamics coefficients. Its temperature and the flash sync time
						// are recorded as the last-calibration stamps.
						if(flashTempCalVec.Count>0)
						{
							using(flashTempCalVec.lockNonRecursive(LockType.READ))
							{
								DataSet lastCalDataSet=(DataSet)flashTempCalVec[flashTempCalVec.Count-1];
								double tempAtCal=lastCalDataSet.getRawFloat("temperature");
						
								if(lastCalDataSet.exists("heaterData"))
								{
									Transferrer heaterTransferrer
										= new Transferrer(lastCalDataSet.getDataSet("heaterData"), root.getDataSet("persistentData.publicData.heaterData"));
									heaterTransferrer.Transfer("A.resistance");
									heaterTransferrer.Transfer("A.currentReference");
									heaterTransferrer.Transfer("B.resistance");
									heaterTransferrer.Transfer("B.currentReference");
									heaterTransferrer.Destination.setFloat("A.temperatureLastCalibration", tempAtCal);
									heaterTransferrer.Destination.SetTime("A.timeLastCalibration", timeSync);
									heaterTransferrer.Destination.setFloat("B.temperatureLastCalibration", tempAtCal);
									heaterTransferrer.Destination.SetTime("B.timeLastCalibration", timeSync);
								}
								
								if(lastCalDataSet.exists("adCoefficients"))
								{
									Transferrer adCoefTransferrer
										= new Transferrer(lastCalDataSet.getDataSet("adCoefficients"), root.getDataSet("persistentData.publicData.adCoefficients"));
									adCoefTransferrer.Transfer("uToP");
									adCoefTransferrer.Transfer("offset");
									adCoefTransferrer.Destination.setFloat("temperatureLastCalibration", tempAtCal);
									adCoefTransferrer.Destination.SetTime("timeLastCalibration", timeSync);
									/* We can't guarantee that the last calibration had to do with any of these, so they must be cleared. */
									root.setFloat("persistentData.publicData.linTransformData.gain", 1);
									root.setFloat("persistentData.publicData.linTransformData.unregulated.offset", 0);
									root.setFloat("persistentData.publicData.linTransformData.feedback.offset", 0);
								}
								
								/* This one will probably be extremely close or even match exactly. */
								if(lastCalDataSet.exists("temperatureDynamics"))
								{
									Transferrer temperatureDynamicsTransferrer=new Transferrer(
										lastCalDataSet.getDataSet("temperatureDynamics"),
										root.getDataSet("persistentData.publicData.temperatureDynamics"));
									temperatureDynamicsTransferrer.Transfer("uAToDT");
									temperatureDynamicsTransferrer.Transfer("uBToDT");
									temperatureDynamicsTransferrer.Transfer("uAToDTDt");
									temperatureDynamicsTransferrer.Transfer("uBToDTDt");
									temperatureDynamicsTransferrer.Transfer("DTBathToDTDt");
									temperatureDynamicsTransferrer.Transfer("uHeatsinkToDT");
									temperatureDynamicsTransferrer.Transfer("uHeatsinkOffset");
									temperatureDynamicsTransferrer.Transfer("tauBath");
									temperatureDynamicsTransferrer.Destination.setFloat("temperatureLastCalibration", tempAtCal);
									temperatureDynamicsTransferrer.Destination.SetTime("timeLastCalibration", timeSync);
								}
							}
						}

						/* Load synchronization info */
						DataSet persInfo=root.getDataSet("persistentData.publicData.flashInfo");
						// The device adopts the flash sync ID and time, and the manager's flash
						// fields are set to the same values, so the next recommendation can see a
						// match.
						if(flashRoot.exists("flashInfo.guidSync"))
						{
							string strGuidSync=flashRoot.getString("flashInfo.guidSync");
							persInfo.setString("guidSync", strGuidSync);
						
							AbsTime timeSyncFlash=flashRoot.GetTime("flashInfo.timeSync");
							persInfo.SetTime("timeSync", timeSyncFlash);

							owner.flashStrGuidSync=strGuidSync;
							owner.flashTimeSync=timeSyncFlash;
						}
						else	// This case can only happen for old temperature data
						{
							/* This is a blank flashInfo.guidSync is equivalent to a blank guidSync. It means the entire thing is "local". */
							persInfo.setString("guidSync", null);
							persInfo.setTime("timeSync", null);
							
							owner.flashStrGuidSync=null;
							owner.flashTimeSync=AbsTime.Undefined;
						}
						
						/* Make the clock set back to "factory devault" */
						persInfo.setTime("timeLastCalibration", null);
						
						/* If success, then unflag */
						persInfo.setString("guidSyncIgnore", null);
						
						owner.flashValid=true;
							
						owner.server.device.DeviceImpl.ReportDownloadedCalibrationDataFromFlash(true, "Success");
		
						owner.server.device.ActionSuccess("Calibration data was successfully read from flash and stored locally.");
					}
					catch(DataSetException exc)
					{
						ReportError("The flash data is illegally formatted");
						
						owner.server.device.ActionFailure(
							"Failed download calibration data from flash and store locally. Warning: Device data may now be inconsistent.", exc);
						
						return;
					}
				}
				catch(Exception exc)
				{
					ReportError("An unexpected exception was thrown");

					owner.server.device.ActionFailure(
						"Failed download calibration data from flash and store locally. Warning: Device data may now be inconsistent.", exc);
				}
			}
			#endregion	// Internal
		}
		#endregion	// FlashReader

		#region EmptyFlashException
		/// <summary>
		/// Raised by ReadFlashData when the flash returns no characters. FlashSyncReader swallows
		/// it, and FlashReader reports it as a parse failure.
		/// </summary>
		private class EmptyFlashException : Exception
		{
			#region Construction
			public EmptyFlashException()
			{
			}
			#endregion	// Construction
		}
		#endregion	// EmptyFlashException

		#endregion	// Async Flash Operations

		#region Fields
		private const int MaxFlashChunkLength=80; // As defined by the interface spec
		/// <summary>
		/// Upper bound, in characters, for the stored image. The writer rejects longer images and
		/// the reader stops reading here.
		/// </summary>
		private const int FlashSize=7934;
		/// <summary>
		/// Marker stored in guidSyncIgnore for an ignored flash that has no sync ID, since a stored
		/// null means nothing is flagged.
		/// </summary>
		private const string StrGuidEmpty="<Empty>";

		private CalorimeterSupervisorServer server;
		
		/// <summary>
		/// Set only while WaitTillQueueEmpty is blocking, so FlashSyncReader stops throttling its
		/// chunk reads.
		/// </summary>
		private bool accelerate;

		private SequentialWorker worker=new SequentialWorker();
		
		/// <summary>
		/// These three fields describe the flash as last seen by a sync read, download or upload.
		/// They are written on the worker thread and read by callers after a queue wait.
		/// </summary>
		private bool flashValid;
		private string flashStrGuidSync;
		private AbsTime flashTimeSync;

		/// <summary>
		/// Cache of the decompressed flash text. hasFlashString tells a cached value apart from an
		/// unfilled one.
		/// </summary>
		private bool hasFlashString;
		private string flashString;
		#endregion	// Fields
	}
}
