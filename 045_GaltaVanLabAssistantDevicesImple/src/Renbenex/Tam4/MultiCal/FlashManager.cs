/*
 * Moves per-calorimeter calibration data between the device's hardware data sets and the flash
 * storage of a multi-calorimeter unit, with each transfer running on a pool thread. Each Commence
 * method builds a worker for one calorimeter index and queues that worker's run method. Writers
 * copy chosen values into a fresh DataSet, serialize it to text, compress the text if it is over
 * the flash size, and send it to the unit in chunks while holding the unit's upload lock. Readers
 * fetch the text in chunks, decompress and parse it, then merge the values back into the hardware
 * data sets. Pressure transfers use the AD slot six above the calorimeter's own slot.
 */
using System;
using System.Text;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	/// <summary>
	/// Holds only the server reference; every transfer is a separate worker object, so calls for
	/// different calorimeters share nothing here except that server.
	/// </summary>
	internal class FlashManager
	{
		/// <summary>
		/// Largest piece of text sent or requested in one RPC call; a 200-character string is
		/// written as 80, 80 and 40.
		/// </summary>
		private const int MaxFlashChunkLength = 80;
		/// <summary>
		/// Character limit for one AD slot: writers compress above it and reject anything still
		/// above it, and readers never read past it.
		/// </summary>
		private const int FlashSize = 7934;

		/// <summary>
		/// Root key that both readers require on the parsed data; it is the same name
		/// WriteFlashData serializes under.
		/// </summary>
		private static readonly string KeyCalorimeterRoot = "data";
		private static readonly string KeyPressureRoot = "data_pressure";

		/// <summary>
		/// Gives the nested workers, through m_owner, access to the device, the per-unit data and
		/// the channel setup checks.
		/// </summary>
		private readonly MultiCalorimeterSupervisorServer m_server;

		internal FlashManager (MultiCalorimeterSupervisorServer server)
		{
			this.m_server = server;
		}

		/// <summary>
		/// Returns at once; success or failure reaches callers only through the device report
		/// callbacks that the worker invokes.
		/// </summary>
		internal void CommenceUploadingFlashData (int indexCalorimeter)
		{
			FlashWriter flashWriter = new FlashWriter (this, indexCalorimeter);
			ThreadPoolEx.QueueUserWorkItem (flashWriter.run);
		}

		internal void CommenceDownloadingFlashData (int indexCalorimeter)
		{
			FlashReader flashReader = new FlashReader (this, indexCalorimeter);
			ThreadPoolEx.QueueUserWorkItem (flashReader.run);
		}

		internal void CommenceUploadingPressureFlashData (int indexCalorimeter)
		{
			PressureFlashWriter flashWriter = new PressureFlashWriter (this, indexCalorimeter);
			ThreadPoolEx.QueueUserWorkItem (flashWriter.run);
		}

		internal void CommenceDownloadingPressureFlashData (int indexCalorimeter)
		{
			PressureFlashReader flashReader = new PressureFlashReader (this, indexCalorimeter);
			ThreadPoolEx.QueueUserWorkItem (flashReader.run);
		}

		/// <summary>
		/// Shared base for upload workers: it holds the owner and calorimeter index and supplies
		/// value copying and the chunked flash write.
		/// </summary>
		private class FlashWriterBase
		{
			protected readonly FlashManager m_owner;
			protected readonly int m_indexCalorimeter;

			internal FlashWriterBase (FlashManager owner, int indexCalorimeter)
			{
				this.m_owner = owner;
				this.m_indexCalorimeter = indexCalorimeter;
			}

			/// <summary>
			/// Subclasses call this after their own notification, so both the specific report and
			/// the generic failure are raised.
			/// </summary>
			protected virtual void ReportError (string msg)
			{
				m_owner.m_server.device.AdvancedActionFailure (this.m_indexCalorimeter, "Failed to upload data to flash.", msg);
			}

			/// <summary>
			/// Adds a clone of the source value, not the source object itself, to the set that will
			/// be written.
			/// </summary>
			protected void Copy (DataSet src, DataSet dst, string key)
			{
				Value value = src.getValue (key);
				Value clone = (Value)value.Clone ();
				dst.addValue (clone, key);
			}

			/// <summary>
			/// Returns the text actually stored, which may be the compressed form, or null after an
			/// error has already been reported, so callers only need a null check.
			/// </summary>
			protected string WriteFlashString (MultiCalorimeterServerDevice.ADReference adReference, string strRep)
			{
				// Compression is tried only when the text is too long; text of 7934 characters or
				// fewer is stored exactly as it is.
				if (strRep.Length > FlashSize)
				{
					strRep = FlashCompressor.Compress (strRep);
				}

				// Checked again after compression: if the compressed text is still over 7934
				// characters, nothing is sent to the unit.
				if (strRep.Length > FlashSize)
				{
					ReportError ("Calibration data too long to fit in flash");
					return null;
				}

				TAM4MultiCalorimeterRPC multiCalorimeterRPC = m_owner.m_server.device.GetMultiCalorimeterRPC (adReference.IndexRPC);
				MultiCalorimeterSupervisorServer.UnitData unitData = m_owner.m_server.GetUnitData (adReference.IndexRPC);

				if (multiCalorimeterRPC == null || unitData == null)
				{
					ReportError ("Unknown indexRPC");
					return null;
				}

				// The RPC calls address AD slots as IndexAD plus one, so IndexAD 0 goes to slot 1.
				int indexAD = adReference.IndexAD + 1;
				int num1 = strRep.Length;
				// The begin, add and end calls run under the unit's upload lock, so two uploads to
				// the same unit cannot interleave their chunks.
				lock (unitData.flashUploadSyncObject)
				{
					// The total length is announced before any chunk is sent.
					multiCalorimeterRPC.BeginAdditionalData (indexAD, num1);
					int num2 = 0;
					// Sends consecutive pieces of at most 80 characters; for 170 characters the
					// offsets are 0, 80 and 160, and the lengths are 80, 80 and 10.
					while (num2 < num1)
					{
						int length = num1 - num2;
						if (length > MaxFlashChunkLength)
						{
							length = MaxFlashChunkLength;
						}

						multiCalorimeterRPC.AddAdditionalData (strRep.Substring (num2, length));
						num2 += length;
					}

					multiCalorimeterRPC.EndAdditionalData ();
				}

				return strRep;
			}

			/// <summary>
			/// Serializes the whole set as text under the root name "data", then passes it on to
			/// the size check and the chunked write.
			/// </summary>
			protected string WriteFlashData (MultiCalorimeterServerDevice.ADReference adReference, DataSet flashData, string keyRoot)
			{
				StringDatasetOutputStream datasetOutputStream = new StringDatasetOutputStream ();
				flashData.write (datasetOutputStream, PlainWriteContext.WriteContext,
					"data", null);
				string strRep = datasetOutputStream.ToString ();
				return this.WriteFlashString (adReference, strRep);
			}
		}

		/// <summary>
		/// Uploads the main calibration set: the temperature calibration vector plus type, gain and
		/// pressure sensor values.
		/// </summary>
		private class FlashWriter : FlashWriterBase
		{
			internal FlashWriter (FlashManager owner, int indexCalorimeter) : base (owner, indexCalorimeter)
			{
			}

			/// <summary>
			/// Tells the device implementation the upload failed, then raises the generic
			/// advanced-action failure.
			/// </summary>
			protected override void ReportError (string msg)
			{
				m_owner.m_server.device.DeviceImpl.ReportUploadedCalibrationDataToFlash (m_indexCalorimeter, false, msg);
				base.ReportError (msg);
			}

			/// <summary>
			/// Runs on a pool thread; every path ends in exactly one success report or at least one
			/// error report.
			/// </summary>
			internal void run (object state)
			{
				try
				{
					MultiCalorimeterServerDevice.ADReference adReference = m_owner.m_server.device.GetADReference (m_indexCalorimeter);
					// Both the channel setup check and a resolvable AD reference are required
					// before any data is touched.
					if (!m_owner.m_server.IsChannelSetup(m_indexCalorimeter) || adReference == null)
					{
						ReportError ("Unknown calorimeter: " + m_indexCalorimeter);
						return;
					}

					DataSet multicalorimeterData = m_owner.m_server.device.multicalorimeterData;
					DataSet privateADHardwareData = m_owner.m_server.device.GetPrivateADHardwareData (m_indexCalorimeter);
					DataSet publicADHardwareData = m_owner.m_server.device.GetPublicADHardwareData (m_indexCalorimeter);

					DataSet dataSet = new DataSet();
					DataSet flashInfoDS = dataSet.addDataSet (null, "flashInfo");
					// The timeSync entry is written as undefined.
					AbsTime absTime = AbsTime.Undefined;
					flashInfoDS.SetTime ("timeSync", absTime);

					// The vector comes from the private hardware data; every following value comes
					// from the public hardware data.
					this.Copy (privateADHardwareData, dataSet, "temperatureCalibrationVector");

					this.Copy(publicADHardwareData, dataSet, "calorimeterType");
					this.Copy(publicADHardwareData, dataSet, "referenceType");
					this.Copy(publicADHardwareData, dataSet, "ampoulePeltierType");

					this.Copy(publicADHardwareData, dataSet, "daData.A.gain");

					this.Copy(publicADHardwareData, dataSet, "daData.B.relativeGain");
					this.Copy(publicADHardwareData, dataSet, "daData.B.gain");

					this.Copy(publicADHardwareData, dataSet, "pressureSensor.hasSensor");
					this.Copy(publicADHardwareData, dataSet, "pressureSensor.uZeroBar");
					this.Copy(publicADHardwareData, dataSet, "pressureSensor.uOneBar");
					this.Copy(publicADHardwareData, dataSet, "pressureSensor.P_A");
					this.Copy(publicADHardwareData, dataSet, "pressureSensor.P_B");
					this.Copy(publicADHardwareData, dataSet, "pressureSensor.calibrationType");
					this.Copy(publicADHardwareData, dataSet, "pressureSensor.idSensor");

					string strRep = WriteFlashData(adReference, dataSet, KeyPressureRoot);

					// A null result means WriteFlashString has already reported the error, so only
					// the success reports are skipped.
					if(strRep == null)
						return;

					m_owner.m_server.device.DeviceImpl.ReportUploadedCalibrationDataToFlash (m_indexCalorimeter, true, "Succeeded");
					m_owner.m_server.device.AdvancedActionSuccess(m_indexCalorimeter, "Calibration data uploaded to flash.", strRep);
				}
				catch (Exception ex)
				{
					// The nested try swallows exceptions thrown by ReportError itself, so nothing
					// escapes the pool thread callback.
					try
					{
						ReportError("An unexpected exception was thrown");
					}
					catch(Exception ex2)
					{
					}
				}
			}
		}

		/// <summary>
		/// Uploads only the pressureSensor subset, stored in the AD slot six above the
		/// calorimeter's own slot.
		/// </summary>
		private class PressureFlashWriter : FlashWriterBase
		{
			internal PressureFlashWriter (FlashManager owner, int indexCalorimeter) : base (owner, indexCalorimeter)
			{
			}

			protected override void ReportError (string msg)
			{
				m_owner.m_server.device.DeviceImpl.ReportUploadedPressureCalibrationDataToFlash (m_indexCalorimeter, false, msg);
				base.ReportError (msg);
			}

			internal void run (object state)
			{
				try
				{
					MultiCalorimeterServerDevice.ADReference adReference1 = m_owner.m_server.device.GetADReference (m_indexCalorimeter);
					if (!this.m_owner.m_server.IsChannelSetup(m_indexCalorimeter) || adReference1 == null)
					{
						ReportError ("Unknown calorimeter: " + m_indexCalorimeter);
						return;
					}

					// Pressure data lives at IndexAD plus six, so only AD indices 0 to 5 qualify,
					// and the server must also report a pressure sensor.
					if (adReference1.IndexAD >= 6 || !this.m_owner.m_server.HasPressureSensor_Slow(m_indexCalorimeter))
					{
						ReportError ("Calorimeter does not have a pressure sensor");
						return;
					}

					// With IndexAD 2 the data goes to AD index 8, which the RPC addresses as slot
					// 9.
					MultiCalorimeterServerDevice.ADReference adReference1_1 = new MultiCalorimeterServerDevice.ADReference (adReference1.IndexRPC, adReference1.IndexAD + 6);

					DataSet multicalorimeterData = m_owner.m_server.device.multicalorimeterData;
					DataSet privateADHardwareData = m_owner.m_server.device.GetPrivateADHardwareData (m_indexCalorimeter);
					DataSet publicADHardwareData = m_owner.m_server.device.GetPublicADHardwareData (m_indexCalorimeter);

					DataSet dataSet = new DataSet ();
					DataSet flashInfoDS = dataSet.addDataSet (null, "flashInfo");

					AbsTime absTime = AbsTime.Undefined;
					flashInfoDS.SetTime ("timeSync", absTime);
					// Copies the whole pressureSensor subset as one value rather than copying its
					// keys one by one.
					this.Copy (publicADHardwareData, dataSet, "pressureSensor");
					string strRep = WriteFlashData (adReference1_1, dataSet, KeyCalorimeterRoot);
					if (strRep == null)
					{
						return;
					}

					m_owner.m_server.device.DeviceImpl.ReportUploadedPressureCalibrationDataToFlash (m_indexCalorimeter, true, "Succeeded");
					m_owner.m_server.device.AdvancedActionSuccess (m_indexCalorimeter, "Pressure calibration data uploaded to flash.", strRep);
				}
				catch (Exception ex)
				{
					try
					{
						ReportError ("An unexpected exception was thrown");
					}
					catch(Exception ex2)
					{
					}
				}
			}
		}

		/// <summary>
		/// Shared base for download workers: it holds the owner and index and supplies chunked
		/// reading, parsing and a typed merge into the data sets.
		/// </summary>
		private class FlashReaderBase
		{
			protected readonly FlashManager m_owner;
			protected readonly int m_indexCalorimeter;

			internal FlashReaderBase (FlashManager owner, int indexCalorimeter)
			{
				this.m_owner = owner;
				this.m_indexCalorimeter = indexCalorimeter;
			}

			protected virtual void ReportError (string msg)
			{
				m_owner.m_server.device.AdvancedActionFailure (this.m_indexCalorimeter, "Failed to download data from flash.", msg);
			}

			/// <summary>
			/// Recursive merge: a path missing from the source changes nothing, and float, integer,
			/// boolean and string values are set through their typed setters. A subset is merged
			/// key by key into an existing or newly added destination subset, so destination keys
			/// that the source lacks are kept. Any other value type throws a DataSetException,
			/// which the run methods report as illegally formatted data.
			/// </summary>
			protected void TransferValue (DataSet srcDataset, DataSet dstDataset, string path)
			{
				Value valueWeak = srcDataset.getValueWeak (path);
				if(valueWeak == null)
					return;
				if(valueWeak is FloatValue)
				{
					dstDataset.setFloat (path, srcDataset.getFloat (path));
				}
				else if(valueWeak is IntegerValue)
				{
					dstDataset.SetIntEx (path, srcDataset.GetIntEx (path));
				}
				else if(valueWeak is BooleanValue)
				{
					dstDataset.setBoolean (path, srcDataset.getBoolean (path));
				}
				else if(valueWeak is StringValue)
				{
					dstDataset.setString (path, srcDataset.getString (path));
				}
				else
				{
					if(!(valueWeak is DataSet))
						throw new DataSetException ("Valuetype not handled");
					DataSet dataSet1 = srcDataset.getDataSet (path);
					DataSet dataSet2;
					if(dstDataset.exists (path))
					{
						dataSet2 = dstDataset.getDataSet (path);
					}
					else
					{
						dataSet2 = dstDataset.addDataSet (path, srcDataset.getLocalizedName (path));
					}
					foreach (string key in dataSet1.getKeys ())
					{
						this.TransferValue (dataSet1, dataSet2, key);
					}
				}
			}

			/// <summary>
			/// Returns the decompressed text, or null after reporting an unknown RPC index.
			/// </summary>
			protected string ReadFlashString (MultiCalorimeterServerDevice.ADReference adReference)
			{
				TAM4MultiCalorimeterRPC multiCalorimeterRPC = m_owner.m_server.device.GetMultiCalorimeterRPC (adReference.IndexRPC);

				if (multiCalorimeterRPC == null)
				{
					ReportError ("Unknown indexRPC");
					return null;
				}

				int indexAD = adReference.IndexAD + 1;
				StringBuilder stringBuilder = new StringBuilder ();
				int offset = 0;
				string strRep;
				do
				{
					// Never asks for more than 80 characters or for more than what is left below
					// FlashSize; at offset 7920 it asks for 14.
					int length = Math.Min (MaxFlashChunkLength, FlashSize - offset);
					strRep = multiCalorimeterRPC.ReadAdditionalData (indexAD, offset, length);
					stringBuilder.Append (strRep);
					// Advances by the length actually returned, not the length requested.
					offset += strRep.Length;
				}
				while (strRep.Length >= MaxFlashChunkLength && offset < FlashSize);

				string input = stringBuilder.ToString ();
				// Decompression runs on every read, whether or not the writer compressed the text.
				input = FlashCompressor.Decompress (input);
				return input;
			}

			/// <summary>
			/// Null input returns null without a second report, because the read step has already
			/// reported. Otherwise exactly one named value is read, and it must be a DataSet whose
			/// key equals expectedKeyRoot.
			/// </summary>
			protected DataSet ParseFlashDataSet (string strRep, string expectedKeyRoot)
			{
				if (strRep == null)
				{
					return null;
				}

				try
				{
					using (StringDatasetInputStream datasetInputStream = new StringDatasetInputStream (strRep))
					{
						NamedValue namedValue = DataTypeManager.readValue (datasetInputStream);

						if (namedValue == null || !(namedValue.Value is DataSet))
						{
							ReportError ("Could not parse flash data");
							return null;
						}

						if (namedValue.Key != expectedKeyRoot)
						{
							ReportError (string.Format ("Data key mismatch. Probably the wrong type of data. Key:\"{0}. ExpectedKey:{1}",
								namedValue.Key, expectedKeyRoot));
							return null;
						}

						DataSet dataSet = (DataSet)namedValue.Value;
						return dataSet;
					}
				}
				catch (Exception ex)
				{
					ReportError ("Could not parse flash data");
					return null;
				}
			}

			/// <summary>
			/// Combines the read and parse steps; a null from either step means an error has
			/// already been reported.
			/// </summary>
			protected DataSet ReadFlashDataSet (MultiCalorimeterServerDevice.ADReference adReference, string expectedKeyRoot)
			{
				string strRep = ReadFlashString (adReference);

				if (strRep == null)
					return null;

				return ParseFlashDataSet (strRep, expectedKeyRoot);
			}
		}

		/// <summary>
		/// Downloads the main calibration set into the private vector and the public hardware data,
		/// and tells the server through onDownloadFromFlash.
		/// </summary>
		private class FlashReader : FlashReaderBase
		{
			internal FlashReader (FlashManager owner, int indexCalorimeter) : base (owner, indexCalorimeter)
			{
			}

			/// <summary>
			/// A failure raises three notifications: to the device implementation, to the server's
			/// download callback, and as a generic failure.
			/// </summary>
			protected override void ReportError (string msg)
			{
				m_owner.m_server.device.DeviceImpl.ReportDownloadedCalibrationDataFromFlash (m_indexCalorimeter, false, msg);
				m_owner.m_server.onDownloadFromFlash (m_indexCalorimeter, false, msg);
				base.ReportError (msg);
			}

			internal void run (object state)
			{
				try
				{
					MultiCalorimeterServerDevice.ADReference adReference = m_owner.m_server.device.GetADReference (m_indexCalorimeter);
					if (!m_owner.m_server.IsChannelSetup(m_indexCalorimeter) || adReference == null)
					{
						ReportError ("Unknown calorimeter: " + m_indexCalorimeter);
						return;
					}

					DataSet multicalorimeterData = m_owner.m_server.device.multicalorimeterData;

					try
					{
						string flashString = ReadFlashString (adReference);
						DataSet flashDataset = ParseFlashDataSet (flashString, KeyCalorimeterRoot);

						// Also covers a failed read, because ParseFlashDataSet turns a null string
						// into null.
						if (flashDataset == null)
							return;

						DataSet privateADHardwareData = m_owner.m_server.device.GetPrivateADHardwareData (m_indexCalorimeter);
						DataSet publicADHardwareData = m_owner.m_server.device.GetPublicADHardwareData (m_indexCalorimeter);

						AbsTime one = AbsTime.Undefined;
						// The timestamp stays undefined unless the flash data defines it; it is
						// later stored as the time of the last calibration.
						if (flashDataset.isDefined ("flashData.timeSync"))
						{
							one = flashDataset.GetTime ("flashData.timeSync");
						}
						VectorValue vector1 = flashDataset.getVector ("temperatureCalibrationVector");
						VectorValue vector2 = privateADHardwareData.getVector ("temperatureCalibrationVector");

						int index;
						// Replaces the private vector's contents with the flash entries while
						// holding the vector lock, so readers never see a partly copied vector.
						using(AcquiredLock l = vector2.Lock(3))
						{
							vector2.Clear ();
							for (index = 0; index < vector1.Count; ++index)
								vector2.Add (vector1[index]);
						}

						// Only the last vector entry feeds the server's AD data and the public DA
						// and dynamics values; an empty vector skips all three.
						if(vector2.Count > 0)
						{
							using(AcquiredLock l = vector2.lockNonRecursive(1))
							{
								DataSet dataSet1 = (DataSet)vector2[vector2.Count - 1];
								double rawFloat1 = dataSet1.getRawFloat ("temperature");

								DataSet dataSet3;
								if(dataSet1.exists ("adData"))
								{
									dataSet3 = dataSet1.getDataSet ("adData");
									double rawFloat2 = dataSet3.getRawFloat ("uToP");
									double rawFloat3 = dataSet3.getRawFloat ("offset");

									// Passes the offset before uToP, with an empty user, an empty
									// Guid and an invalid method, plus the flash time and the
									// entry's temperature.
									m_owner.m_server.setAdData (m_indexCalorimeter, rawFloat3, rawFloat2, UserId.Empty, Guid.Empty,
										MultiCalGainCalibrationMethod.Invalid, one, rawFloat1);
								}

								if(dataSet1.exists ("daData"))
								{
									DataSet dataSet2 = dataSet1.getDataSet ("daData");
									DataSet dataSet4 = publicADHardwareData.getDataSet ("daData");
									TransferValue (dataSet2, dataSet4, "A.daSpan");
									TransferValue (dataSet2, dataSet4, "A.resistance");
									TransferValue (dataSet2, dataSet4, "B.daSpan");
									TransferValue (dataSet2, dataSet4, "B.resistance");
									// Along with the four values merged above, also records the
									// entry's temperature and the flash time as the last DA
									// calibration.
									publicADHardwareData.setFloat ("daData.temperatureLastCalibration", (GaltaVan.Util.DoubleEx)(double)rawFloat1);
									publicADHardwareData.SetTime ("daData.timeLastCalibration", one);
								}

								if(dataSet1.exists ("temperatureDynamics"))
								{
									DataSet dataSet2 = dataSet1.getDataSet ("temperatureDynamics");
									DataSet dataSet4 = publicADHardwareData.getDataSet ("temperatureDynamics");
									TransferValue (dataSet2, dataSet4, "uAToDT");
									TransferValue (dataSet2, dataSet4, "uBToDT");
									TransferValue (dataSet2, dataSet4, "uAToDTDt");
									TransferValue (dataSet2, dataSet4, "uBToDTDt");
									TransferValue (dataSet2, dataSet4, "DTBathToDTDt");
									TransferValue (dataSet2, dataSet4, "tauB");
									// Stamps the dynamics subset with the same temperature and
									// time as the DA data.
									dataSet4.setFloat ("temperatureLastCalibration", (GaltaVan.Util.DoubleEx)(double)rawFloat1);
									dataSet4.SetTime ("timeLastCalibration", one);
								}
							}
						}

						// Type and gain values are merged last, and values missing from the flash
						// data leave the current ones in place.
						TransferValue (flashDataset, publicADHardwareData, "calorimeterType");
						TransferValue (flashDataset, publicADHardwareData, "referenceType");
						TransferValue (flashDataset, publicADHardwareData, "ampoulePeltierType");

						TransferValue (flashDataset, publicADHardwareData, "daData.A.gain");
						TransferValue (flashDataset, publicADHardwareData, "daData.B.relativeGain");
						TransferValue (flashDataset, publicADHardwareData, "daData.B.gain");

						m_owner.m_server.device.DeviceImpl.ReportDownloadedCalibrationDataFromFlash (m_indexCalorimeter, true, "Success");
						this.m_owner.m_server.onDownloadFromFlash (m_indexCalorimeter, true, "Success");
						m_owner.m_server.device.AdvancedActionSuccess (m_indexCalorimeter, "Calibration data download from flash.", flashString);
					}
					catch (DataSetException ex)
					{
						ReportError ("The flash data is illegally formatted");
						return;
					}
				}
				catch (Exception ex)
				{
					try
					{
						ReportError ("An unexpected exception was thrown");
					}
					catch(Exception ex2)
					{
					}
				}
			}
		}

		/// <summary>
		/// Downloads the pressureSensor subset from the AD slot six above the calorimeter's own
		/// slot.
		/// </summary>
		private class PressureFlashReader : FlashReaderBase
		{
			internal PressureFlashReader (FlashManager owner, int indexCalorimeter) : base (owner, indexCalorimeter)
			{
			}

			protected override void ReportError (string msg)
			{
				m_owner.m_server.device.DeviceImpl.ReportDownloadedPressureCalibrationDataFromFlash (m_indexCalorimeter, false, msg);
				base.ReportError (msg);
			}

			internal void run (object state)
			{
				try
				{
					MultiCalorimeterServerDevice.ADReference adReference = m_owner.m_server.device.GetADReference (m_indexCalorimeter);
					if (!this.m_owner.m_server.IsChannelSetup(this.m_indexCalorimeter) || adReference == null)
					{
						ReportError ("Unknown calorimeter: " + m_indexCalorimeter);
						return;
					}

					// Same rule as the pressure writer: only AD indices 0 to 5 with a pressure
					// sensor, read from IndexAD plus six.
					if (adReference.IndexAD >= 6 || !this.m_owner.m_server.HasPressureSensor_Slow(m_indexCalorimeter))
					{
						ReportError ("Calorimeter does not have a pressure sensor");
						return;
					}

					MultiCalorimeterServerDevice.ADReference adReference1 = new MultiCalorimeterServerDevice.ADReference (adReference.IndexRPC, adReference.IndexAD + 6);

					DataSet multicalorimeterData = m_owner.m_server.device.multicalorimeterData;

					try
					{
						string flashString = ReadFlashString (adReference1);
						DataSet flashDataset = ParseFlashDataSet (flashString, KeyCalorimeterRoot);

						if (flashDataset == null)
							return;

						DataSet privateADHardwareData = m_owner.m_server.device.GetPrivateADHardwareData (m_indexCalorimeter);
						DataSet publicADHardwareData = m_owner.m_server.device.GetPublicADHardwareData (m_indexCalorimeter);

						AbsTime one = AbsTime.Undefined;
						if (flashDataset.isDefined ("flashData.timeSync"))
						{
							one = flashDataset.GetTime ("flashData.timeSync");
						}

						// Merges the stored subset into the public pressureSensor values, keeping
						// any keys the flash data lacks.
						TransferValue (flashDataset, publicADHardwareData, "pressureSensor");

						m_owner.m_server.device.DeviceImpl.ReportDownloadedPressureCalibrationDataFromFlash (m_indexCalorimeter, true, "Success");
						this.m_owner.m_server.device.AdvancedActionSuccess (m_indexCalorimeter, "Pressure calibration data download from flash.", flashString);
					}
					catch (DataSetException ex)
					{
						ReportError ("The flash data is illegally formatted");
						return;
					}
				}
				catch (Exception ex)
				{
					try
					{
						ReportError ("An unexpected exception was thrown");
					}
					catch(Exception ex2)
					{
					}
				}
			}
		}
	}
}
