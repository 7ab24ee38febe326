/*
 * Creates experiment controllers by reflection, either new from a type or class name with default
 * data, or resumed from saved experiment state, and recovers interrupted experiments from the
 * autosave folder. LoadExperimentRestarters reads each autosave file, keeps the newest file per
 * FileId and removes the rest, then resumes a controller for each kept file through
 * CreateResumedController. Files that cannot be read or resumed are passed to MoveToFailedFolder.
 * Creating a new controller throws on failure, while resuming logs the failure and returns null.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;
using System.Collections;
using System.IO;
using System.Reflection;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	public sealed class ExperimentControllerFactory {
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ExperimentControllerFactory));

		public ExperimentControllerFactory() {
		}

		/// <summary>
		/// Returns null when ctrlClass is null. The type needs a public parameterless constructor
		/// and must derive from ExperimentController. A missing constructor, a failed cast or any
		/// exception from initialization is wrapped in InvalidOperationException. Wizards get the
		/// skip flag before InitNew, and InitDone runs only after InitNew returns.
		/// </summary>
		public static ExperimentController CreateController(Type ctrlClass, DataSet defaultData, DeviceInterface[] startupInterfaces, Boolean skipAllPages, Boolean isCustomizing) {
			ExperimentController ctrl = null;
			if ( ctrlClass != null) {
				try {
					if (startupInterfaces == null) {
						// Gives InitNew an empty array instead of null.
						startupInterfaces=new DeviceInterface[0];
					}
					ctrl = (ExperimentController)ctrlClass.GetConstructor(Type.EmptyTypes).Invoke(null);
					if ( ctrl is ExperimentWizard ) {
						((ExperimentWizard)ctrl).SetSkipAllPages(skipAllPages);
					}
					ctrl.InitNew(defaultData, startupInterfaces, isCustomizing);
					ctrl.InitDone();
				} catch ( Exception ex ) {
					throw new InvalidOperationException("Failed to create controller", ex);
				}
			}
			return ctrl;
		}

		public static ExperimentController CreateController(String controllerClassName, DataSet defaultData, Boolean skipAllPages, Boolean isCustomizing) {
			// With throwOnError set to false, an unknown name yields null, so this overload
			// returns null instead of throwing. It passes no startup interfaces.
			Type tp = Type.GetType(controllerClassName, false);
			if ( tp != null ) {
				return CreateController(tp, defaultData, null, skipAllPages, isCustomizing);
			} else {
				return null;
			}
		}

		/// <summary>
		/// Failures are logged with the class name and reported as null, so
		/// LoadExperimentRestarters can move the autosave aside and go on. An unknown name also
		/// gives null, without a log entry.
		/// </summary>
		internal static ExperimentController CreateResumedController(string controllerClassName, DataSet experimentStateData, Experiment.TransferData transferData) {
			ExperimentController ctrl = null;
			Type tp = Type.GetType(controllerClassName, false);
			if ( tp != null ) {
				try {
					ctrl = (ExperimentController)tp.GetConstructor(Type.EmptyTypes).Invoke(null);
					ctrl.InitResumed(experimentStateData, transferData);
					ctrl.InitDone();
				} catch ( Exception ex ) {
					LabAssistantCore.StandardLogger.Error(string.Format("Failed to create controller, '{0}'.", controllerClassName), ex);
					return null;
				}
			}
			return ctrl;
		}

		internal static ExperimentController CreateResumedController(DataSet experimentStateData, Experiment.TransferData transferData) {
			// If the lookup yields no StringValue, null is returned.
			StringValue controllerNameVal = experimentStateData.getValueWeak("controllerData.controllerName") as StringValue;
			if ( controllerNameVal != null ) {
				string controllerClassName = controllerNameVal.Get();
				return CreateResumedController(controllerClassName, experimentStateData, transferData);
			}
			return null;
		}

        private static void MoveToFailedFolder(string filename) {
            // Every failed file targets the same base name in the Failed subfolder. A null result
            // from CreateUniqueFilePath means nothing is moved, and IO or access errors from the
            // move leave the file in place.
            string baseFilename = Path.Combine(Experiment.AutoSaveFolder, "Failed\\RunningExp.failed");
            string movedFilename = FileUtilities.CreateUniqueFilePath(baseFilename);
            if (movedFilename != null) {
                try {
                    File.Move(filename, movedFilename);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }


		/// <summary>
		/// The first pass keeps only the newest file by LastWriteTime for each FileId. If files A
		/// (10:00) and B (10:05) share an id, A is removed whichever is scanned first. Equal times
		/// make CompareTo return 0, so the later-scanned file counts as older and is removed. The
		/// second pass resumes a controller for each kept file.
		/// </summary>
		internal static InterruptedExperiment[] LoadExperimentRestarters() {
			String path = Experiment.AutoSaveFolder;
            Hashtable latestVersions = new Hashtable();

            if (path != null) {
                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] filees = dir.GetFiles();
                for (int i = 0; i < filees.Length; i++) {
                    string filename = filees[i].FullName;
                    try {
                        // Any exception while reading or parsing reaches the outer catch, which
                        // logs the file and moves it aside.
                        HeadedValue hv = HeadedValue.readHeadedValue(filename, "Lab Assistant Autosaved Experiment").HeadedValue;
                        string fileid = hv.FileId.ToString();
                        InterruptedExperimentFile ef = (InterruptedExperimentFile)latestVersions[fileid];

                        string removeThisFile = null;
                        if (ef != null) {
                            if (ef.modificationTime.CompareTo(filees[i].LastWriteTime) < 0) {
                                //This is a new version. Remove the old version.
                                removeThisFile = ef.fileName;
                                // The existing record is updated in place, keeping one entry per
                                // FileId.
                                ef.data = hv;
                                ef.modificationTime = filees[i].LastWriteTime;
                                ef.fileName = filename;
                            } else {
                                //This is an older version. Remove it.
                                removeThisFile = filename;
                            }
                        } else {
                            ef = new InterruptedExperimentFile(hv, filees[i].LastWriteTime, filename);
                        }
                        latestVersions[fileid] = ef;

                        if (removeThisFile != null) {
                            // Deletion happens after the map is updated; if it throws, the older
                            // file is moved to the failed folder instead.
                            try {
                                File.Delete(removeThisFile);
                            } catch (Exception delEx) {
                                LabAssistantCore.StandardLogger.Error(String.Format("Failed to delete older autosave. Filename: {0} ", removeThisFile), delEx);
                                MoveToFailedFolder(removeThisFile);
                            }
                        }
                    } catch (Exception ex) {
                        LabAssistantCore.StandardLogger.Error(String.Format("Failed to read file when resuming experiment. Filename: {0} ", filename), ex);
                        // Move file to failed folder...
                        MoveToFailedFolder(filename);
                    }
                }
            }
			// Controllers are rebuilt inside an internal session that is disposed on return.
			// Result order follows Hashtable enumeration, not directory order.
			using ( SessionAndContextKeeper ctx = SessionTracker.BeginInternalSession() ) {
                ArrayList loaded = new ArrayList();
                foreach (InterruptedExperimentFile ef in latestVersions.Values) {
                    DataSet de = ef.data.Value;
                    try {
                        // Entries without a controller name are neither returned nor moved, so
                        // their files stay in the autosave folder.
                        if (de.exists("controllerData.controllerName")) {
                            String expid = de.getString("controllerData.controllerName");

                            ExperimentController expc = CreateResumedController(expid, de, null);
                            if (expc != null) {
                                if (de.exists("restartData.controllerSpecific")) {
                                    de.getValue("restartData.controllerSpecific");//No need to do anything...		
                                }
                                InterruptedExperiment exper = new InterruptedExperiment(expc, ef.fileName);
                                loaded.Add(exper);
                            } else {
                                LabAssistantCore.StandardLogger.Error("Failed to create resumed experiment controller when restarting experiments.");
                                MoveToFailedFolder(ef.fileName);
                            }
                        }
                    } catch (DataSetException ex) {
                        // A DataSetException is handed to ExceptionManager.UnexpectedException
                        // instead of the file being moved aside.
                        ExceptionManager.UnexpectedException(ex, true);
                    } 
                }

                InterruptedExperiment[] retvals = (InterruptedExperiment[])loaded.ToArray(typeof(InterruptedExperiment));
                return retvals;
            }
		}

        #region Class InterruptedExperimentFile

        /// <summary>
        /// Mutable record of the newest autosave seen for one FileId: its parsed contents, last
        /// write time and full path.
        /// </summary>
        private sealed class InterruptedExperimentFile {
            internal HeadedValue data;
            internal DateTime modificationTime;
            internal string fileName;


            internal InterruptedExperimentFile(HeadedValue data, DateTime modificationTime, string fileName) {
                this.data = data;
                this.modificationTime = modificationTime;
                this.fileName = fileName;
            }
        }

        #endregion
    }
	/// <summary>
	/// Selection codes are plain int constants, not an enum, so the type does not limit values to 0
	/// to 2.
	/// </summary>
	public class BaselineSelect {
		//List of types for selection
		public const int NONE = 0;
		public const int OBTAIN_NEW = 1;
		public const int FETCH_FROM_HISTORY = 2;
	}
}
