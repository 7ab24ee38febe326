using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Represents a TAMAir instrument.
	/// </summary>
	public abstract class TAMAirDevice : ServedDevice
	{
        /// <summary>
        /// Raised whenever the base reports an internal lock change; listeners get EventArgs.Empty,
        /// so they must re-query the channel states to learn which channel changed.
        /// </summary>
        private GaltaVan.Util.EventDispatcher channelLockStateChanged = new GaltaVan.Util.EventDispatcher();

		/// <summary>
		/// Used to store channel-specific interfaces of a device
		/// </summary>
		System.Collections.Generic.List<System.Collections.Generic.List<TAMAirCalorimeterInterface>> devInterfaces = new System.Collections.Generic.List<System.Collections.Generic.List<TAMAirCalorimeterInterface>>();

		/// <summary>
		/// Contains data received via the IDeviceClient remoting interface.
		/// </summary>
		DataSet tamAirData;

		/// <summary>
		/// Initializes a new <see cref="TAMAirDevice"/>.
		/// </summary>
		/// <param name="serverDevice">The <see cref="IServerDeviceBase"/> for this device.</param>
		/// <param name="tamAirData">The initial DataSet.</param>
		protected TAMAirDevice(IServerDeviceBase serverDevice, DataSet tamAirData) : base(serverDevice)
		{
			this.tamAirData = tamAirData;
		}

		#region Public methods and properties

		/// <summary>
		/// Gets a boolean that indicates if the current user can view the calorimeter device.
		/// </summary>
		/// <param name="indexChannel">The index of the calorimeter channel.</param>
		/// <returns>A boolean that indicates if the current user can view the calorimeter device.</returns>
		public bool CanViewChannel(int indexChannel)
		{
			// The channel count can change, so the range check and the permission lookup run under
			// SyncRoot as one step.
			lock (SyncRoot)
			{
				if (IsValidChannel(indexChannel))
				{
					// Permissions are looked up per channel, keyed by the channel index as a
					// string, for example "0" or "1".
					return base.CanViewDevice(indexChannel.ToString());
				}
				else
				{
					// An out-of-range index yields false rather than throwing, so callers may
					// probe any index.
					return false;
				}
			}
		}

		/// <summary>
		/// Gets an array of booleans that indicates if the current user can view each calorimeter device.
		/// </summary>
		/// <returns>An array of booleans that indicates if the current user can view each calorimeter device.</returns>
		public bool[] GetCanViewChannels()
		{
			lock (SyncRoot)
			{
				// Reading the count once keeps the array length and the loop bound the same, even
				// if NumCalorimeters is computed on each access.
				int nCalorimeter = NumCalorimeters;

				bool[] canViewArray = new bool[nCalorimeter];
				for (int i = 0; i < nCalorimeter; i++)
				{
					canViewArray[i] = CanViewChannel(i);
				}

				return canViewArray;
			}
		}

		/// <summary>
		/// Gets a boolean that indicates if the current user can view at least one calorimeter device.
		/// </summary>
		/// <returns>A boolean that indicates if the current user can view at least one calorimeter device.</returns>
		public override bool CanViewDevice()
		{
			// True as soon as any single channel is viewable. With zero channels it returns false.
			lock (SyncRoot)
			{
				int nCalorimeter = NumCalorimeters;
				for (int i = 0; i < nCalorimeter; i++)
				{
					if (CanViewChannel(i))
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Gets a boolean that indicates if the current user can change settings for the calorimeter device.
		/// </summary>
		/// <param name="indexChannel">The index of the calorimeter channel</param>
		/// <returns>A boolean that indicates if the current user can change settings for the calorimeter device.</returns>
		public bool CanChangeChannelSettings(int indexChannel)
		{
			lock (SyncRoot)
			{
				if (IsValidChannel(indexChannel))
				{
					return base.CanChangeSettings(indexChannel.ToString());
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Gets an array of booleans that indicates if the current user can change settings for each calorimeter device.
		/// </summary>
		/// <returns> An array of booleans that indicates if the current user can change settings for each calorimeter device.</returns>
		public bool[] GetCanChangeChannelSettings()
		{
			lock (SyncRoot)
			{
				int nCalorimeter = NumCalorimeters;

				bool[] canChangeArray = new bool[nCalorimeter];
				for (int i = 0; i < nCalorimeter; i++)
				{
					canChangeArray[i] = CanChangeChannelSettings(i);
				}

				return canChangeArray;
			}
		}

		/// <summary>
		/// Gets a boolean that indicates if the current user can change settings for at least one calorimeter device.
		/// </summary>
		/// <returns>A boolean that indicates if the current user can change settings for at least one calorimeter device.</returns>
		public override bool CanChangeSettings()
		{
			// True as soon as any single channel allows a settings change. With zero channels it
			// returns false.
			lock (SyncRoot)
			{
				int nCalorimeter = NumCalorimeters;
				for (int i = 0; i < nCalorimeter; i++)
				{
					if (CanChangeChannelSettings(i))
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Demands permission for changing advanced device settings.
		/// </summary>
		public void DemandChangeAdvancedChannelSettings(int indexChannel)
		{
			// No fallback is made here, unlike the view demands below. Whatever the base does for
			// a channel key that has no ACO applies directly.
			DemandChangeAdvancedSettings(indexChannel.ToString());
		}

		/// <summary>
		/// Demands permission for viewing advanced device settings.
		/// </summary>
		public void DemandViewAdvancedChannelSettings(int indexChannel)
		{
			// Falls back to the device-wide demand when the channel has no ACO of its own, so
			// viewing still gets checked.
			if (HasDeviceAcoId(indexChannel.ToString()))
			{
				DemandViewAdvancedSettings(indexChannel.ToString());
			}
			else
			{
				// If no Aco was found, maybe this device is owned by another
				// type of device
				DemandViewAdvancedSettings();
			}
		}

		/// <summary>
		/// Demands permision for Changing channel-specific device settings.
		/// </summary>
		/// <param name="indexChannel">The index of the calorimeter channel.</param>
		public void DemandChangeChannelSettings(int indexChannel)
		{
			DemandChangeSettings(indexChannel.ToString());
		}

		public void DemandViewChannel(int indexChannel)
		{
			// Same fallback as DemandViewAdvancedChannelSettings: a channel without its own ACO is
			// checked against the device-level view permission.
			if (HasDeviceAcoId(indexChannel.ToString()))
			{
				DemandViewDevice(indexChannel.ToString());
			}
			else
			{
				// If no Aco was found, maybe this device is owned by another
				// type of device
				DemandViewDevice();
			}
		}

		#endregion

		#region Queried from ServedDevice

		/// <inheritdoc />
		public override AcoId[] GetSubDeviceAcoIds()
		{
			// One ACO per channel, in channel order, so the element at index i belongs to channel
			// i.
			AcoId[] acos = new AcoId[this.NumCalorimeters];
			for (int i = 0; i < acos.Length; i++)
			{
				acos[i] = GetDeviceAcoId(i.ToString());
			}

			return acos;
		}

		public override string IdDeviceType
		{
			// Always the base type name, so every subclass reports the same device type id.
			get { return typeof(TAMAirDevice).ToString(); }
		}

		public override DeviceCategory Category
		{
			get { return DeviceCategory.TAMAir; }
		}
		#endregion

        #region Device specific protected stuff

        protected DataSet TAMAirData
		{
			get { return tamAirData; }
		}

		protected override DataSet PublicData 
		{
			get
			{
				// Only the "histories" subset of the data is exposed as public data.
				return TAMAirData.getDataSet("histories");
			}
		}

		#endregion

		#region Connect/disconnect methods
		public override bool IsConnected()
		{
			return true;
		}

		public override void Disconnect()
		{
		}
		#endregion

        #region Channel lock and events

        private bool IsValidChannel(int indexChannel)
        {
            if (indexChannel < 0 || indexChannel >= (this.NumCalorimeters))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Gets the lock state of the calorimeter channel given by the channel's index.
        /// </summary>
        /// <param name="indexChannel">The index of the channel.</param>
        /// <returns>The lock state.</returns>
        public GaltaVan.Util.ReaderWriterLockState GetChannelLockState(int indexChannel)
        {
            lock (SyncRoot)
            {
                if (IsValidChannel(indexChannel))
                {
                    // Lock state is held by the server device, keyed by the channel index as a
                    // string.
                    return base.ServerDevice.GetLockState(indexChannel.ToString());
                }
                else
                {
                    // An invalid index is reported as Unlocked rather than treated as an error.
                    return GaltaVan.Util.ReaderWriterLockState.Unlocked;
                }
            }
        }

        /// <summary>
        /// Locks the calorimeter channel given by the channel's index.
        /// </summary>
        /// <param name="indexChannel">The index of the channel.</param>
        /// <param name="description">Description field</param>
        /// <param name="lockType">The type of lock.</param>
        /// <returns>The acquired remote lock.</returns>
        public GaltaVan.Util.AcquiredRemoteLock LockChannel(int indexChannel, string description, DeviceInterfaceLockType lockType)
        {
            // The permission demand comes first, so a user without change rights never acquires a
            // lock.
            this.DemandChangeChannelSettings(indexChannel);
            return this.Lock(indexChannel.ToString(), description, lockType);
        }


        /// <summary>
        /// Gets the internal lock state of each calorimeter channel.
        /// </summary>
        /// <returns>An array of reader/writer lock states indicating the lock state of each calorimeter channel.</returns>
        public GaltaVan.Util.ReaderWriterLockState[] GetChannelLockStates()
        {
            lock (SyncRoot)
            {
                int nCalorimeter = this.NumCalorimeters;
                GaltaVan.Util.ReaderWriterLockState[] channelStates = new GaltaVan.Util.ReaderWriterLockState[nCalorimeter];

                for (int i = 0; i < channelStates.Length; i++)
                {
                    // The loop bound already equals the channel count, so this check only matters
                    // if NumCalorimeters changes while the loop runs.
                    if (IsValidChannel(i))
                    {
                        channelStates[i] = base.ServerDevice.GetLockState(i.ToString());
                    }
                    else
                    {
                        channelStates[i] = GaltaVan.Util.ReaderWriterLockState.Unlocked;
                    }
                }

                return channelStates;
            }
        }

        /// <summary>
        /// Get the owners of the locks on this instrument.
        /// </summary>
        /// <returns>An array of user ids indicating the current owners of the device lock.</returns>
        public override UserId[] GetDeviceLockOwners()
        {
            // Collects the lock owners of every channel into one deduplicated list of users. A
            // user who holds several channels or sessions appears only once.
            lock (SyncRoot)
            {
                System.Collections.Generic.List<UserId> userIds = new System.Collections.Generic.List<UserId>();

                int nCalorimeter = this.NumCalorimeters;
                for (int channel = 0; channel < nCalorimeter; channel++)
                {
                    if (IsValidChannel(channel))
                    {
                        foreach (SessionId sessionId in base.ServerDevice.GetDeviceLockOwners(channel.ToString()))
                        {
                            AccessToken accessToken = UserManagerProxy.Current.GetAccessToken(sessionId);
                            // Sessions with no access token are skipped, so the result can be
                            // shorter than the number of sessions.
                            if (accessToken != null)
                            {
                                if (!userIds.Contains(accessToken.UserId))
                                {
                                    userIds.Add(accessToken.UserId);
                                }
                            }
                        }
                    }
                }

                return userIds.ToArray();
            }
        }

        public GaltaVan.Util.EventHandlerCollection ChannelLockStateChanged
        {
            get
            {
                return channelLockStateChanged.Collection;
            }
        }

        /// <summary>
        /// Every internal lock change is forwarded the same way, whatever its arguments say.
        /// </summary>
        protected override void OnInternalLockStateChanged(GaltaVan.LabAssistant.Devices.InternalLockStateEventArgs e)
        {
            this.channelLockStateChanged.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Calorimeter specific stuff

        /// <summary>
        /// Remotable indexer that hands out the raw-data handler collection for each channel. An
        /// index outside the dispatcher array throws from the array access.
        /// </summary>
        public class RawDataEventHandlerCollectionCollection : MarshalByRefObject
        {
            TAMAirDevice owner;

            internal RawDataEventHandlerCollectionCollection(TAMAirDevice owner)
            {
                this.owner = owner;
            }

            ///<summary>
            /// Gets the event handler collection for a particular calorimeter channel.
            ///</summary>
            ///<remarks>Can be safely accessed from multiple threads.</remarks>
            public EventHandlerCollection<RawDataEventArgs> this[int index]
            {
                get
                {
                    return owner.rawDataReceivedArray[index].Collection;
                }
            }
        }


		/// <summary>
		/// Gets the list with interfaces to a certain channel.
		/// </summary>
		private System.Collections.Generic.List<TAMAirCalorimeterInterface> GetChannelInterfaceList(int index)
		{
			lock (devInterfaces)
			{
				int nCalorimeters = this.NumCalorimeters;

                // Resizes the list to the current channel count before indexing. Shrinking drops
                // the listeners of the removed channels.
                while (devInterfaces.Count < nCalorimeters)
				{
					devInterfaces.Add(new System.Collections.Generic.List<TAMAirCalorimeterInterface>());
				}

                while (devInterfaces.Count > nCalorimeters)
				{
                    devInterfaces.RemoveAt(devInterfaces.Count - 1);
				}

                // The check is made after the resize, so a channel that was just added is already
                // valid here.
                if (index < 0 || index >= nCalorimeters)
                {
                    throw new ArgumentException("Illegal index");
                }

                return devInterfaces[index];
			}
		}

        /// <summary>
        /// Gets an array with interfaces to a certain channel.
        /// </summary>
        protected TAMAirCalorimeterInterface[] GetChannelInterfaceArray(int index)
        {
            // Returns a copy, so notifiers can iterate it while listeners are added or removed.
            lock (devInterfaces)
            {
                var interfaceList = GetChannelInterfaceList(index);
                return interfaceList.ToArray();
            }
        }

		/// <summary>
		/// Adds an interface to the channel at the given index.
		/// </summary>
        /// <param name="index">Channel index.</param>
		/// <param name="devInterface">The interface to add.</param>
        public void AddInterface(int index, TAMAirCalorimeterInterface devInterface)
		{
			lock (devInterfaces)
			{
				var interfaceList = GetChannelInterfaceList(index);
                interfaceList.Add(devInterface);
			}
		}

		/// <summary>
		/// Removes an interface to the channel at the given index.
		/// </summary>
        /// <param name="index">Channel index.</param>
        /// <param name="devInterface">The interface to remove.</param>
        public void RemoveInterface(int index, TAMAirCalorimeterInterface devInterface)
        {
            lock (devInterfaces)
            {
                var interfaceList = GetChannelInterfaceList(index);

                // Walks backwards so RemoveAt does not skip entries. Every copy of the interface
                // is removed, not just the first one.
                for (int i = interfaceList.Count; --i >= 0; )
                {
                    if (interfaceList[i] == devInterface)
                    {
                        interfaceList.RemoveAt(i);
                    }
                }
            }
        }


		/// <summary>
		/// Gets the path of the specified channel's calorimeter hardware data.
		/// </summary>
		/// <param name="index">The channel index.</param>
		/// <returns>The path.</returns>
		public string GetPathPublicADHardwareData(int index)
		{
			// Builds a data path from the index without checking it. For example, index 2 gives
			// "persistentData.publicData.calorimeterHardwareDatas[2]".
			return "persistentData.publicData.calorimeterHardwareDatas[" + index + "]";
		}

		public void SetCalorimeterType(int calorimeterType)
		{
			VectorValue vec = this.TAMAirData.getVector("persistentData.publicData.calorimeterHardwareDatas");

			// Writes the same type into every non-null channel entry.
			for (int i = 0; i < vec.Count; i++)
			{
				DataSet set = (DataSet) vec[i];
				if (set != null)
				{
					set.setInteger("calorimeterType", calorimeterType);
				}
			}
		}

		public CalorimeterType GetCalorimeterType()
		{
			VectorValue vec = this.TAMAirData.getVector("persistentData.publicData.calorimeterHardwareDatas");

			// Only the first non-null entry is read. A missing or unreadable value becomes 0
			// before the cast.
			for (int i = 0; i < vec.Count; i++)
			{
				DataSet set = (DataSet) vec[i];
				if (set != null)
				{
					int type = 0;
					try
					{
						type = set.getRawInteger("calorimeterType");
					}
					catch (Exception)
					{
						type = 0;
					}

					return (CalorimeterType) type;
				}
            }

            // Default type is the only one we know for sure exists :), i.e. TAMAir20ml
            return CalorimeterType.TAMAir20ml;
        }

        EventDispatcher<RawDataEventArgs>[] rawDataReceivedArray;
        private void InitRawDataReceivedCollection()
        {
            // Builds the dispatcher array only once. Its size is fixed at the channel count from
            // that moment, even if the count changes later.
            lock (this)
            {
                if (rawDataReceivedArray != null)
                {
                    return;
                }

                rawDataReceivedArray = new EventDispatcher<RawDataEventArgs>[this.NumCalorimeters];

                for (int i = 0; i < rawDataReceivedArray.Length; i++)
                {
                    rawDataReceivedArray[i] = new EventDispatcher<RawDataEventArgs>();
                }
            }
        }
        public RawDataEventHandlerCollectionCollection RawDataReceived
        {
            get
            {
                // The array is created on first access. Until then OnRawDataReceived drops all
                // data.
                InitRawDataReceivedCollection();
                return new RawDataEventHandlerCollectionCollection(this);
            }
        }

        protected virtual void OnRawDataReceived(int indexCalorimeter, AbsTime time, double rawAD, double rawHeatflow)
        {
            // Data is dropped silently when no dispatcher array exists yet or when the index is
            // out of range.
            if (rawDataReceivedArray == null ||
                indexCalorimeter < 0 ||
                indexCalorimeter >= rawDataReceivedArray.Length)
            {
                return;
            }

            EventDispatcher<RawDataEventArgs> dispatcher = rawDataReceivedArray[indexCalorimeter];
            if (dispatcher != null)
            {
                dispatcher.Invoke(this, new RawDataEventArgs(indexCalorimeter, time, rawAD, rawHeatflow));
            }
        }

        protected EventDispatcher calibrationPowerEnabled = new EventDispatcher();
        protected EventDispatcher outputOverrideBitsChanged = new EventDispatcher();
		public abstract SerializableValue GetDeviceInformation(int indexCalorimeter);
		public abstract void StartHeatFlowGainCalibration(int[] indexCalorimeters, bool tweak);
		public abstract void StopHeatFlowGainCalibration();
		public abstract void StopHeatFlowGainCalibration(int indexChannel);

		public GaltaVan.DataSets.FloatValue GetCurrentSignal(int indexCalorimeter)
		{
            this.DemandViewChannel(indexCalorimeter);
            // Throws InvalidCastException if the value at this path is not a FloatValue.
            return (GaltaVan.DataSets.FloatValue)GetValue("volatileData.publicData.channels[" + indexCalorimeter + "].currentSignal");
		}

		public abstract double GetRemainingDurationCalibration(
			int[] indexCalorimeters);

		public abstract double GainCalibrationTimeBeforeSample
		{
			get;
		}

		public abstract double GainCalibrationSampleDuration
		{
			get;
		}

		public abstract double GainCalibrationOutputPower
		{
			get;
		}

		public abstract double GainCalibrationIntegralPulseDuration
		{
			get;
		}

		public abstract double GainCalibrationIntegralPulsePower
		{
			get;
		}

		public abstract double GainCalibrationIntegralTrailDuration
		{
			get;
		}

		public GaltaVan.Util.EventHandlerCollection CalibrationPowerEnabledChanged
		{ 
			get
			{
				return calibrationPowerEnabled.Collection;
			}
		}

		public GaltaVan.Util.EventHandlerCollection OutputOverrideBitsChanged
		{ 
			get
			{
				return outputOverrideBitsChanged.Collection;
			}
		}

        public GaltaVan.DataSets.TableValue GetHistory(string historyName)
        {
            base.DemandViewDevice();

            string path = "histories." + historyName;
            GaltaVan.DataSets.TableValue res =TAMAirData.getTable(path);
            return res;
        }

        public string GetHistoryLocalizedName(string historyName)
        {
            base.DemandViewDevice();

            string path = "histories." + historyName;
            return TAMAirData.getLocalizedName(path);
        }

        public bool HasValue(string path)
        {
            base.DemandViewDevice();

            return TAMAirData.exists(path);
        }

        public GaltaVan.DataSets.Value GetValue(string path)
        {
            base.DemandViewDevice();
            return TAMAirData.getValue(path);
        }

		/// <summary>
		/// Resolves one value id per channel. The server id is taken from the first channel only,
		/// and the ids of later channels are assumed to belong to that same server.
		/// </summary>
		public int[] GetChannelValues(string pathFormat, int[] indexCalorimeters, out GaltaVan.DataSets.ValueServerId idServer)
		{
			int[] res = new int[indexCalorimeters.Length];

			GaltaVan.DataSets.ValueServerId idServer2 = null;
			bool hasIdServer = false;

			for (int i = 0; i < res.Length; i++)
			{
				string channelPath = string.Format(pathFormat, indexCalorimeters[i]);
				GaltaVan.DataSets.Value value = TAMAirData.getValue(channelPath);

				GaltaVan.DataSets.FullValueID fullValueId = 
					GaltaVan.DataSets.ValueServerManager.GetFullValueID(value);

				if (!hasIdServer)
				{
					idServer2 = fullValueId.IdServer;
					hasIdServer = true;
				}

				res[i] = fullValueId.IdValue.Id;
			}

			// This can only be reached when indexCalorimeters is empty.
			if (!hasIdServer)
			{
				throw new ArgumentException("No IdServer");
			}

			idServer = idServer2;

			return res;
		}

        #region Report channel interface stuff

        /// <summary>
        /// Makes an announcement that the offset of a channel have been changed.
        /// </summary>
        /// <param name="indexChannel">Channel index.</param>
        /// <param name="absTime">The time at which this offset started.</param>
        /// <param name="newOffset">The new offset.</param>
        /// <param name="oldOffset">The old offset.</param>
        protected void DoReportOffsetSet(int indexChannel, AbsTime absTime, double newOffset, double oldOffset)
        {
            // A listener whose call throws is unsubscribed, so a dead remote client stops
            // receiving notifications. The loop runs over a copy, so removing during it is
            // allowed.
            TAMAirCalorimeterInterface[] interfaceArray = GetChannelInterfaceArray(indexChannel);
            for (int i = 0; i < interfaceArray.Length; i++)
            {
                try
                {
                    interfaceArray[i].OnOffsetSet(absTime, newOffset, oldOffset);
                }
                catch (Exception)
                {
                    RemoveInterface(indexChannel, interfaceArray[i]);
                }
            }
        }

        /// <summary>
        /// Makes an announcement that the offset and gain of a channel have been changed.
        /// </summary>
        /// <param name="indexChannel">Channel index.</param>
        /// <param name="absTime">The time at which the calibration started.</param>
        /// <param name="newGain">The new gain</param>
        /// <param name="newOffset">The new offset.</param>
        /// <param name="oldGain">The old gain.</param>
        /// <param name="oldOffset">The old offset.</param>
        protected void DoReportGainAndOffsetSet(int indexChannel, AbsTime absTime, double newGain, double newOffset, double oldGain, double oldOffset)
        {
            TAMAirCalorimeterInterface[] interfaceArray = GetChannelInterfaceArray(indexChannel);
            for (int i = 0; i < interfaceArray.Length; i++)
            {
                try
                {
                    interfaceArray[i].OnGainAndOffsetSet(absTime, newGain, newOffset, oldGain, oldOffset);
                }
                catch (Exception)
                {
                    RemoveInterface(indexChannel, interfaceArray[i]);
                }
            }
        }

        public abstract void TransferNewVoltageAndResistanceCalibrationValuesToCalorimeter(double uHeaters, double rRef);

        /// <summary>
        /// Start heating the ampoule with duration.
        /// </summary>
        /// <param name="duration">Time in seconds to heat</param>
        /// <param name="completionListener">A method taking no argument and returning no value that will be called when then pulse has been completed or aborted.</param>
        public abstract double StartHeaterPulse(double duration, HeaterPulseCompletedListener completionListener);

        public abstract void StopHeaterPulse();

        /// <summary>
        /// Makes an announcement that a#raw dynamics calibration has started.
        /// </summary>
        /// <param name="indexChannel">Channel index.</param>
        /// <param name="absTime">The time at which the calibration started.</param>
        protected void DoReportRawDynamicsCalibrationStarted(int indexChannel, AbsTime absTime)
        {
            TAMAirCalorimeterInterface[] interfaceArray = GetChannelInterfaceArray(indexChannel);
            for (int i = 0; i < interfaceArray.Length; i++)
            {
                try
                {
                    interfaceArray[i].MulticastRawDynamicCalibrationStarted(absTime);
                }
                catch (Exception)
                {
                    RemoveInterface(indexChannel, interfaceArray[i]);
                }
            }
        }

        /// <summary>
        /// Makes an announcement that a#raw dynamics calibration has completed.
        /// </summary>
        /// <param name="indexChannel">Channel index.</param>
        /// <param name="absTime">The time at which the calibration started.</param>
        protected void DoReportRawDynamicsCalibrationDone(int indexChannel, AbsTime absTime)
        {
            TAMAirCalorimeterInterface[] interfaceArray = GetChannelInterfaceArray(indexChannel);
            for (int i = 0; i < interfaceArray.Length; i++)
            {
                try
                {
                    interfaceArray[i].MulticastRawDynamicCalibrationDone(absTime);
                }
                catch (Exception)
                {
                    RemoveInterface(indexChannel, interfaceArray[i]);
                }
            }
        }

        /// <summary>
        /// Makes an announcement that a#raw dynamics calibration has been aborted.
        /// </summary>
        /// <param name="indexChannel">Channel index.</param>
        /// <param name="absTime">The time at which the calibration started.</param>
        protected void DoReportRawDynamicsCalibrationAborted(int indexChannel, AbsTime absTime)
        {
            TAMAirCalorimeterInterface[] interfaceArray = GetChannelInterfaceArray(indexChannel);
            for (int i = 0; i < interfaceArray.Length; i++)
            {
                try
                {
                    interfaceArray[i].MulticastRawDynamicCalibrationAborted(absTime);
                }
                catch (Exception)
                {
                    RemoveInterface(indexChannel, interfaceArray[i]);
                }
            }
        }

        #endregion

        public abstract void SetOffset(int index, double offset, bool relative);

        /// <summary>
        /// <para>
        /// Calculates the average measured signal between the two provided times and sets this minus the outputs of the connected thermostat
        /// as the offset.
        /// In the case that the calorimeter is operating in range <see cref="Signal100uW"/>, the heatflow of the thermostat is subtracted too.
        /// </para>
        /// <para>
        /// The offset measured is done using non-relative mode. That means that the noise offset is changed as well.
        /// </para>
        /// </summary>
        public abstract void CalculateAndSetOffset(int[] indices, double from, double to);

        /// <summary>
        /// Sets the gain index <paramref name="index"/> to the gain provided in <paramref name="gain"/>.
        /// </summary>
        public abstract void SetGain(int index, double gain);

        /// <summary>
        /// Given the measured average measured signal <paramref name="measuredSignal"/> and the corresponding output <paramref name="output"/> this method calculates the gain
        /// and sets it on calorimeter index pos.
        /// </summary>
        public abstract void DefineGain(int index, double measuredSignal, double output);
        public abstract void CalculateAndDefineGain(int[] indices, double from, double to, double[] outputs);
        public abstract void StartRawDynamicsCalibration(int[] indices, bool timeConstantsOnly);
        public abstract void AbortRawDynamicsCalibration();

        public abstract GaltaVan.Util.DoubleEx GetTypicalCurrentHeaterOutput();

		public abstract Device ThermostatDevice { get; }

		public abstract GaltaVan.LabAssistant.Security.AcoId[] GetChannelAcoIds();
		public abstract int NumCalorimeters { get; }
		public abstract MeasurementType GetMeasurementType(int indexCalorimeter);
		public abstract void SetMeasurementType(int indexCalorimeter, MeasurementType measurementType);

        public abstract GaltaVan.DataSets.DataSet GetHeatFlowGainCalibrationData(int indexCalorimeter);
        public abstract GaltaVan.DataSets.DataSet GetHeaterPulseData(int indexCalorimeter);
        public abstract bool CalibrationPowerEnabled { get; set; }
        public abstract int OutputOverrideBits { get; set; }
        
		public abstract RovingSensorLocation RovingSensorLocation { get; set; } 
		public abstract int DefaultCalorimeterRange { get; set; }

        /// <summary>
        /// Thresholds depend on the calorimeter type and on the level. Tighter levels lower both
        /// range signals and the minimum conditioned signal, and raise the maximum age. For
        /// example, the 20 ml Loose level gives 50 µW and 900 s.
        /// </summary>
        public GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsSettings GetSignalConditionsSettings(SignalConditionsLevel level)
        {
            switch (this.GetCalorimeterType())
            {
                case CalorimeterType.TAMAir20ml:
                    switch (level)
                    {
                        case SignalConditionsLevel.Loose:
                            return new SignalConditionsSettings(
                                1.111111111111111e-09,   // maximumRangeSignal
                                5.555555555555556e-09,   // minimumRangeSignal
                                5e-5,           // minimumConditionedSignal: 50 µW
                                900);           // maximumAge: 15 minutes
                        case SignalConditionsLevel.Medium:
                            return new SignalConditionsSettings(
                                5.555555555555555e-10,   // maximumRangeSignal
                                1.111111111111111e-09,   // minimumRangeSignal
                                4e-6,           // minimumConditionedSignal: 4 µW
                                1200);          // maximumAge: 20 minutes
                        case SignalConditionsLevel.Tight:
                            return new SignalConditionsSettings(
                                2.7777777777777777e-10,  // maximumRangeSignal
                                5.555555555555555e-10,   // minimumRangeSignal
                                2e-6,           // minimumConditionedSignal: 2 µW
                                1800);          // maximumAge: 30 minutes
                    }
                    // A level that is not Loose, Medium or Tight falls through to the throw below.
                    // An unknown calorimeter type throws the same ArgumentException.
                    break;
                case CalorimeterType.TAMAir100ml:
                    switch (level)
                    {
                        case SignalConditionsLevel.Loose:
                            return new SignalConditionsSettings(
                                3.3333333333333334e-09,  // maximumRangeSignal
                                1.6666666666666667e-08,  // minimumRangeSignal
                                150e-6,         // minimumConditionedSignal: 150 µW
                                45 * 60);       // maximumAge: 45 minutes
                        case SignalConditionsLevel.Medium:
                            return new SignalConditionsSettings(
                                1.111111111111111e-09,   // maximumRangeSignal
                                3.3333333333333334e-09,  // minimumRangeSignal
                                12e-6,          // minimumConditionedSignal: 12 µW
                                1 * 60 * 60);  // maximumAge: 1 hour
                        case SignalConditionsLevel.Tight:
                            return new SignalConditionsSettings(
                                8.333333333333334e-10,   // maximumRangeSignal
                                1.6666666666666667e-09,  // minimumRangeSignal
                                6e-6,           // minimumConditionedSignal: 6 µW
                                1.5 * 60 * 60); // maximumAge: 1.5 hour
                    }
                    break;
            }

            throw new ArgumentException("level must be one of Loose, Medium, Tight", "level");
        }

		#endregion
    }
}
