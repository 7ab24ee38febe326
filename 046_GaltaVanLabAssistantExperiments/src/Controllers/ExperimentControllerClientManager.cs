using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Remoting;
using System.Security;
using System.Threading;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDb;

using GaltaVan.LabAssistant.Experiments;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    /// <summary>
    /// Keeps track of the available experiment controllers and the client caches of running experiments.
    /// </summary>
    public sealed class ExperimentControllerClientManager
    {
        public const string CONTROLLER_EXTENSION = ".xctrl";

        private static ArrayList packageList = new ArrayList();

        private static ListDictionary baseControllerClasses = new ListDictionary();

        private static ExperimentControllerInfo[] baseControllerInfos = new ExperimentControllerInfo[] {};

        private static ExperimentControllerCategory[] baseControllerCategories = null;

        private static ExperimentControllerInfo[] allControllerInfos = null;

        private static ExperimentControllerCategory[] allControllerCategories = null;

        // Key: ExperimentId. Value: ExperimentControllerClientCache
        private static Dictionary<Guid, ExperimentControllerClientCache> clientCaches = new Dictionary<Guid, ExperimentControllerClientCache>();
        private static Dictionary<Guid, ExperimentControllerClientCache> pendingCaches = new Dictionary<Guid, ExperimentControllerClientCache>(); 
        private static bool trackingExperiments = false;

        private static object syncRoot = new Object();

        static ExperimentControllerClientManager()
        {
            // Register sequence item editor factories.
            SequenceItemEditorManager.RegisterSettingsEditorFactory(new ExperimentSequenceSettingsEditorFactory());
        }

        /// <summary>
        /// Return an array of all built-in controlers.
        /// </summary>
        public static ExperimentControllerInfo[] GetBaseControllerInfos()
        {
            return baseControllerInfos;
        }

        /// <summary>
        /// Return an array of all available controller packages. Built-in controllers are always included in this array.
        /// </summary>
        public static ExperimentControllerInfo[] GetAllControllerInfos()
        {
            // The catalogue is built lazily on first use and rebuilt after Update or a detected
            // file change has set it to null.
            lock (syncRoot)
            {
                if (allControllerInfos == null)
                    UpdateControllers();

                return allControllerInfos;
            }
        }

        /// <summary>
        /// Get the client cache for a specified experiment controller. If the client cache doesn't exist (as happens in quite
        /// a few cases), a new cache object is created. In a few rare cases the client cache creation can fail;
        /// that's why this method may return null.
        /// </summary>
        public static ExperimentControllerClientCache GetClientCache(ExperimentController expController)
        {
            // Make sure that experiment removal triggers client cache removal
            if (!trackingExperiments)
            {
                GaltaVan.LabAssistant.Experiments.ExperimentTracker.Current.ExperimentRemoved +=
                    new GaltaVan.LabAssistant.Experiments.ExperimentEventHandler(ExperimentTracker_ExperimentRemoved);
                trackingExperiments = true;
            }

            ExperimentControllerClientCache cache = null;
            bool createCache = false;
            Guid expId = expController.ExperimentId;

            // The lock covers only lookup and construction; the long initialisation runs after it
            // is released, with the cache parked in pendingCaches so that other callers wait
            // instead of building a second cache for the same experiment.
            lock(syncRoot) 
            {
                // Make sure we wait until the client cache has been created (another thread may
                // be creating it)
                while(pendingCaches.ContainsKey(expId)) 
                {
                    Monitor.Wait(syncRoot);
                }

                if (!clientCaches.TryGetValue(expId, out cache)) 
                {
                    for (int i = 0; i < baseControllerInfos.Length; i++)
                    {
                        if (baseControllerInfos[i].ControllerClass == expController.GetType())
                        {
                            Type clientCacheClass = baseControllerInfos[i].ClientCacheClass;
                            try
                            {
                                ConstructorInfo ci = null;
                                Type expContType = expController.GetType();
                                // Walks up the controller's base types until the cache class has a
                                // constructor accepting one of them, stopping at
                                // ExperimentController. For example, a controller derived twice
                                // from ExperimentController is tried with its own type, then its
                                // parent, then ExperimentController itself.
                                while (ci ==  null) 
                                {
                                    ci = clientCacheClass.GetConstructor(new Type[]{expContType} );
                                    if (ci != null || expContType == typeof(ExperimentController))
                                        break; 

                                    expContType = expContType.BaseType;
                                }

                                if (ci != null)
                                {
                                    cache = (ExperimentControllerClientCache)ci.Invoke( new object[]{expController} );
                                    // Registered as pending before the lock is released, so a
                                    // concurrent caller for the same experiment blocks in the wait
                                    // loop instead of seeing no cache and creating another.
                                    pendingCaches.Add(expId, cache);
                                    createCache = true;
                                }
                            } 
                            // The client cache constructor failed.
                            catch (TargetInvocationException xErr)
                            { 
                                // UnauthorizedAccessException and communication failures from the
                                // constructor are left unreported; the method then returns null
                                // because no cache was created.
                                if (!(xErr.InnerException is UnauthorizedAccessException) &&  // ignore this one
                                    !ExceptionManager.IsCommunicationException(xErr.InnerException))
                                    ExceptionManager.UnexpectedException(xErr, true);
                            }
                            // Shouldn't really occur (only if internal constructors don't match the standard pattern).
                            catch (InvalidCastException xErr)
                            {
                                ExceptionManager.UnexpectedException(xErr, true);
                            }
                        }
                    }
                }
            }

            // Do we need to create a new cache? Do that initialization outside the
            // lock, since InvokeInitAll may lead to a deadlock if another thread
            // waits on the lock at the same time.
            if(cache != null && createCache) 
            {
                try
                {
                    // Update the cache with all data available on the server
                    cache.InvokeInitAll();

                    // Add the client cache only after it has been initialized
                    lock(syncRoot) 
                    {
                        // Removing from pendingCaches and adding to clientCaches under one lock,
                        // followed by PulseAll, means a woken waiter always finds the finished
                        // cache.
                        pendingCaches.Remove(expId);
                        clientCaches.Add(expId, cache);
                        Monitor.PulseAll(syncRoot);
                    }
                }
                catch(Exception xErr)
                {
                    // Release threads waiting for this cache
                    lock(syncRoot) 
                    {
                        // Waiters have to be released even on failure, or they would block forever
                        // in the wait loop on a key that is never removed.
                        pendingCaches.Remove(expId);
                        Monitor.PulseAll(syncRoot);
                    }

                    // The exception is rethrown only when UnexpectedException returns true;
                    // otherwise the cache, already constructed but not registered, is still
                    // returned to this caller.
                    if(ExceptionManager.UnexpectedException(xErr)) 
                    {
                        throw;
                    }
                }
            }
            
            return cache;
        }

        /// <summary>
        /// Get the client cache for a specified experiment, without creating a new cache if it doesn't exists.
        /// Returns null if no client cache exists for the experimentId.
        /// </summary>
        public static ExperimentControllerClientCache GetClientCache(Guid experimentId) 
        {
            // Make sure that experiment removal triggers client cache removal
            if (!trackingExperiments)
            {
                GaltaVan.LabAssistant.Experiments.ExperimentTracker.Current.ExperimentRemoved +=
                    new GaltaVan.LabAssistant.Experiments.ExperimentEventHandler(ExperimentTracker_ExperimentRemoved);
                trackingExperiments = true;
            }

            lock(syncRoot) 
            {
                ExperimentControllerClientCache cache;
                clientCaches.TryGetValue(experimentId, out cache);
                return cache;
            }
        }

        /// <summary>
        /// Get the client cache for the controller of a specified experiment, creating it if it doesn't exist.
        /// </summary>
        public static ExperimentControllerClientCache GetClientCache(GaltaVan.LabAssistant.Experiments.Experiment experiment)
        {
            return GetClientCache(experiment.getController());
        }

        /// <summary>
        /// Update the controller info cache.
        /// </summary>
        public static void Update()
        {
            // Only the cached arrays are cleared; the next call to GetAllControllerInfos or
            // GetAllCategories rescans the controller folders.
            lock (syncRoot)
            {
                allControllerInfos = null;
                allControllerCategories = null;
            }
        }

        /// <summary>
        /// Return the controller info corresponding to a specified built-in experiment controller class.
        /// </summary>
        /// <param name="ctrlClass">The experiment controller class for which controllerInfo should be returned</param>
        /// <returns>ExperimentControllerInfo corrsponding to the specified class; null if ctrlClass is not a built-in class.</returns>
        public static ExperimentControllerInfo getBaseControllerInfo(Type ctrlClass)
        {
            for (int i = 0; i < baseControllerInfos.Length; i++)
            {
                if (baseControllerInfos[i].ControllerClass == ctrlClass)
                    return baseControllerInfos[i];
            }

            return null;
        }

        /// <summary>
        /// Groups the infos by Category in a hashtable, so the order of the returned categories
        /// follows hashtable enumeration, not the alphabet. The sort at the end reorders the
        /// caller's array in place by category and has no effect on the returned categories.
        /// </summary>
        private static ExperimentControllerCategory[] UpdateControllerCategories(ExperimentControllerInfo[] controllerInfos)
        {
            Hashtable hashTable = new Hashtable();

            // Add controllers to the ControllerCategories
            int i;
            for (i = 0; i < controllerInfos.Length; i++)
            {
                ArrayList controllers = (ArrayList)hashTable[controllerInfos[i].Category];
                if (controllers == null)
                {
                    controllers = new ArrayList();
                    hashTable[controllerInfos[i].Category] = controllers;
                }
                controllers.Add(controllerInfos[i]);
            }

            ExperimentControllerCategory[] controllerCategories = new ExperimentControllerCategory[hashTable.Count];

            int j = 0;
            foreach (string category in hashTable.Keys)
            {
                ArrayList controllerList = (ArrayList)hashTable[category];
                ExperimentControllerInfo[] controllers = new ExperimentControllerInfo[controllerList.Count];
                controllerList.CopyTo(controllers);

                controllerCategories[j++] = new ExperimentControllerCategory(category, controllers);
            }

            // Sort controllers by category
            Sorter.bubbleSort(controllerInfos, new CategoryComparer());

            return controllerCategories;
        }

        public static ExperimentControllerCategory[] GetBaseCategories()
        {
            // Built once from the built-in infos and never reset, so controllers registered after
            // the first call do not appear here.
            if (baseControllerCategories == null)
                baseControllerCategories = UpdateControllerCategories(GetBaseControllerInfos());
            
            return baseControllerCategories;
        }

        public static ExperimentControllerCategory[] GetAllCategories()
        {
            // Not locked; a concurrent Update may clear the field between the null check and the
            // return.
            if (allControllerCategories == null)
                allControllerCategories = UpdateControllerCategories(GetAllControllerInfos());

            return allControllerCategories;
        }

        public static string GetBaseCategory(ExperimentController controller)
        {
            for (int i = 0; i < baseControllerInfos.Length; i++)
            {
                if (baseControllerInfos[i].ControllerClass == controller.GetType())
                    return baseControllerInfos[i].Category;
            }

            return LabAssistantResources.GetDefaultString("unknown");
        }

        private static void ReadCustomizedControllerFiles(string path, string categoryName, bool recurse, ArrayList controllers)
        {
            DirectoryInfo controllerDirInfo = new DirectoryInfo(path);

            if (controllerDirInfo.Exists)
            {
                // Only one level of subfolders is read: each subfolder's name becomes the category
                // of its files, and files directly in the root get categoryName.
                if (recurse)
                {
                    DirectoryInfo[] subPaths = controllerDirInfo.GetDirectories();
                    for (int j=0; j<subPaths.Length; j++)
                        ReadCustomizedControllerFiles(subPaths[j].FullName, subPaths[j].Name, false, controllers);
                }

                // Find controller files in this directory
                FileInfo[] ctlFileInfos = controllerDirInfo.GetFiles("*" + CONTROLLER_EXTENSION);
                for (int j = 0; j < ctlFileInfos.Length; j++)
                {
                    ExperimentControllerInfo controllerInfo = ExtractControllerInfo(ctlFileInfos[j].FullName, categoryName, true);
                    if (controllerInfo != null)
                    {
                        bool busy = false;
                        // The first controller found with the same category and name wins, so
                        // folders scanned earlier take precedence over later ones.
                        foreach (ExperimentControllerInfo existingControllerInfo in controllers)
                        {
                            if (existingControllerInfo.Category == controllerInfo.Category &&
                                existingControllerInfo.Name == controllerInfo.Name)
                            {
                                // Do not add new controller. Controllers that are found in the internalApplicationDataFolder
                                // have highest priority
                                busy = true;
                                break;
                            }
                        }

                        if (!busy)
                            controllers.Add(controllerInfo);
                    }
                }
            }
        }

        private static void UpdateControllers()
        {
            lock (syncRoot)
            {
                ArrayList controllers = new ArrayList();

                // Look for controllers in the data folders
                ReadCustomizedControllerFiles(
                    LabAssistantSettings.InternalApplicationDataFolder + "\\Controllers",
                    LabAssistantResources.GetDefaultString("general"),
                    true,
                    controllers);
                ReadCustomizedControllerFiles(
                    LabAssistantSettings.ApplicationDataFolder + "\\Controllers",
                    LabAssistantResources.GetDefaultString("general"),
                    true,
                    controllers);
                string sharedDataFolder = LabAssistantSettings.SharedApplicationDataFolder;
                // The shared folder is skipped when it is the same as the application data folder,
                // so the same files are not read twice.
                if (sharedDataFolder != null && sharedDataFolder != LabAssistantSettings.ApplicationDataFolder)
                    ReadCustomizedControllerFiles(sharedDataFolder + "\\Controllers",
                        LabAssistantResources.GetDefaultString("general"),
                        true,
                        controllers);

                // Add the built-in controllers
                for (int i = 0; i < GetBaseControllerInfos().Length; i++)
                    controllers.Add(GetBaseControllerInfos()[i]);

                allControllerInfos = new ExperimentControllerInfo[controllers.Count];
                controllers.CopyTo(allControllerInfos);

                // Sort controllers by name
                Sorter.bubbleSort(allControllerInfos, new NameComparer());
            }
        }

        private static string GetControllerDescription(ExperimentControllerInfo baseInfo, DataSet defaultData)
        {
            if (defaultData != null && defaultData.exists("controllerData.description"))
            {
                try
                {
                    return defaultData.getString("controllerData.description");
                }
                catch (DataSetException xErr)
                {
                    Unexpected.exception(xErr);
                }
            }

            return baseInfo.Description;
        }

        /// <summary>
        /// Read and analyse a file in order to extract an experiment controller (assuming that the file is in Lab Assistant format).
        /// Format, version and data type are checked.
        /// </summary>
        /// <param name="filePath">Full path to the experiment controller file</param>
        /// <returns>ExperimentControllerInfo object for the experiment controller. Null if controller is not valid.</returns>
        public static ExperimentControllerInfo ExtractControllerInfo(string filePath, string category, bool isExperimentController)
        {
            try 
            { 
                string valueType;
                if (isExperimentController) 
                {
                    valueType = "Lab Assistant Controller";
                }
                else 
                {
                    valueType = "Lab Assistant Results";
                }

                // formatError thrown if wrong format or pattern
                DataSet dataSet = HeadedValue.readHeadedValue(filePath, valueType).HeadedValue.Value;

                // Will return null if controllerName entry is not available
                string controllerName = dataSet.getString("controllerData.controllerName");
                if (controllerName != null)
                {
                    // Type.GetType needs a name it can resolve; otherwise it returns null and the
                    // file is ignored. Only classes registered as built-in controllers are
                    // accepted.
                    Type controllerClass = Type.GetType(controllerName);
                    if (controllerClass != null)
                    {
                        // Retrieve controller info for base controller type
                        ExperimentControllerInfo baseControllerInfo = getBaseControllerInfo(controllerClass);
                        if (baseControllerInfo != null)
                        {
                            CustomizedExperimentControllerInfo controllerInfo;
                            controllerInfo = new CustomizedExperimentControllerInfo(
                                    baseControllerInfo,
                                    FileUtilities.getFileNameFromFilePath(filePath, true), // Name not specified in controller file, take the file name as name
                                    GetControllerDescription(baseControllerInfo, dataSet), 
                                    category,
                                    dataSet, filePath);

                            return controllerInfo;
                        }
                    }
                }
            }
            catch (IOException) { }

            return null;
        }

        /// <param name="controllerInfo">If specified, assumed not to be a controller info originating from a file</param>
        public static ExperimentController CreateController(
            ExperimentControllerInfo controllerInfo,
            DeviceInterface[] startupInterfaces,
            bool skipAllPages,
            bool isCustomizing)
        {
            ExperimentController controller = null;

            Type ctrlInfoClass = controllerInfo.ControllerClass;
            if (ctrlInfoClass != null)
            {
                DataSet ctrlDefData = null;

                // Default data from the controller file is passed to the factory only for
                // customised infos; built-in ones get null.
                if (controllerInfo is CustomizedExperimentControllerInfo)
                    ctrlDefData = ((CustomizedExperimentControllerInfo)controllerInfo).DefaultData;

                controller = ExperimentControllerFactory.CreateController(ctrlInfoClass, ctrlDefData, startupInterfaces, skipAllPages, isCustomizing);

                // Execute the controller initializer, if any
                if (controller != null && controllerInfo.Initializer != null)
                    controller = controllerInfo.Initializer(controller);
            }

            return controller;
        }

        public static System.Windows.Forms.Control CreateControllerForm(ExperimentController expController)
        {
            for (int i = 0; i < baseControllerInfos.Length; i++)
            {
                if (baseControllerInfos[i].ControllerClass == expController.GetType())
                {
                    Type formClass = baseControllerInfos[i].ControllerFormClass;
                    if (formClass != null)
                    {
                        // If we have a constructor which takes an argument of the current controller
                        // class, use that type of constructor form insted
                        try
                        {
                            // Constructor preference: the exact controller type, then
                            // ExperimentWizard, then ExperimentController. The ExperimentWizard
                            // constructor is still called with the controller as its argument.
                            ConstructorInfo formConstructorInfo = formClass.GetConstructor(new Type[] { expController.GetType() });
                            if (formConstructorInfo == null)
                                formConstructorInfo = formClass.GetConstructor(new Type[] { typeof(ExperimentWizard) });
                            if (formConstructorInfo == null)
                                formConstructorInfo = formClass.GetConstructor(new Type[] { typeof(ExperimentController) });

                            if (formConstructorInfo != null)
                            {
                                Control formControl = (Control)formConstructorInfo.Invoke(new object[] { expController });
                                return formControl;
                            }
                        }
                        catch (TargetInvocationException ) {} 
                        catch (InvalidCastException ) {}
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Create a UI element for miniature version of the experiment.
        /// </summary>
        public static System.Windows.Forms.Control CreateExperimentMiniViewer(ExperimentController expController)
        {
            for (int i = 0; i < baseControllerInfos.Length; i++)
            {
                if (baseControllerInfos[i].ControllerClass == expController.GetType())
                {
                    Type viewerType = baseControllerInfos[i].MiniViewerClass;                
                    if (viewerType == null)
                        return null;

                    try
                    {
                        Type expControllerType = expController.GetType();

                        // A controller of exactly type ExperimentController is rejected here, so
                        // the base-type walk below always starts from a derived type.
                        if( !expControllerType.IsSubclassOf(typeof(ExperimentController)) )
                            return null;

                        ConstructorInfo ci = null;
                        while (ci == null)
                        {
                            ci = viewerType.GetConstructor(new Type[]{expControllerType});
                            if (ci != null || expControllerType == typeof(ExperimentController))
                                break;

                            expControllerType = expControllerType.BaseType;
                        }

                        if (ci != null) 
                        {
                            Control expMiniViewer = (Control)ci.Invoke(new Object[]{expController});
                            return expMiniViewer;
                        }
                    }
                    catch (TargetInvocationException ) {} 
                    catch (InvalidCastException ) {}
                }
            }

            return null;
        }

        /// <summary>
        /// Retrive a small image for the system tray icon associated with a specified experiment controller.
        /// </summary>
        public static Image GetSmallImage(ExperimentController expController)
        {
            for (int i = 0; i < baseControllerInfos.Length; i++)
            {
                if (baseControllerInfos[i].ControllerClass == expController.GetType())
                    return baseControllerInfos[i].SmallImage;
            }

            return null;
        }

        /// <summary>
        /// Register a controller info class.
        /// </summary>
        /// <param name="controllerInfoClass">Class of object implementing ExperimentControllerInfo</param>
        /// <remarks>Note: Avoid runtime registration of controllers!</remarks>
        public static void RegisterController(Type controllerInfoClass)
        {
            // Registering the same info class twice is ignored. The parameter is the info class;
            // what gets compared is each info's ControllerClass.
            if (!baseControllerClasses.Contains(controllerInfoClass))
            {
                ExperimentControllerInfo controllerInfo;
                try
                {
                    // The info class needs a public parameterless constructor; any failure is
                    // turned into an ArgumentException that keeps the cause.
                    controllerInfo = (ExperimentControllerInfo)controllerInfoClass.GetConstructor(Type.EmptyTypes).Invoke(null);
                }
                catch (Exception xErr)
                {
                    throw new ArgumentException("Invalid controllerInfoClass supplied to RegisterController", "controllerInfoClass", xErr);
                }

                // Create a bigger array
                baseControllerInfos = MemUtilities.realloc(baseControllerInfos, baseControllerInfos.Length + 1);
                baseControllerInfos[baseControllerInfos.Length - 1] = controllerInfo;

                baseControllerClasses[controllerInfoClass] = controllerInfo;
            }
        }

        public static string GetUniqueExperimentName(ExperimentControllerInfo controllerInfo, string experimentFolderPath, FileDestination dest)
        {
            // Create a default name
            string defaultExperimentName = LabAssistantResources.GetDefaultString("exp_defaultExpName");
            string controllerName = controllerInfo.Name; 
            string ts = TimeConvert.DoubleAbsTimeToString(AbsTime.GetDoubleAbsoluteTime(),
                DateTimeFormat.Numeric, TimeBase.Days, TimeBase.Seconds);

            string defaultName = String.Format(defaultExperimentName, controllerName, ts);
            // Path separators and colons from the timestamp or controller name are replaced so
            // that the name can be used as a file name.
            defaultName = defaultName.Replace('\\', '-');
            defaultName = defaultName.Replace('/', '-');
            defaultName = defaultName.Replace(':', '.');

            string uniqueName = null;

            if (dest == FileDestination.ResultsDatabase)
            {
                // Extract unique number if supplied in the default name
                string expName = defaultName;
                uniqueName = expName;
                int uniqueNumber = 2;
                int j = expName.Length - 1;
                // Scans back over trailing digits. For "Run #12", j stops at '#', the number
                // becomes 12 and the base becomes "Run"; later names are "Run #12", "Run #13" and
                // so on.
                while (j >= 0 && (Char.IsDigit(expName[j])))
                    j--;

                // Without a trailing "#n" numbering starts at 2, so the second name becomes "name
                // #2".
                if (j >= 1 && j < expName.Length && expName[j] == '#')
                {
                    uniqueNumber = Int32.Parse(expName.Substring(j + 1));

                    if (expName[j - 1] == ' ')
                        j--;

                    expName = expName.Substring(0, j);
                }

                // Find a unique unused name
                IResultsDatabase db = ResultsDbProvider.ResultsDb;
                // Without a results database, and also on RemotingException, the default name is
                // returned unchanged without any uniqueness check.
                if (db != null)	// May be null, if results db is not enabled
                {
                    try
                    {
                        int delta = 0;
                        while (db.Exists(experimentFolderPath, uniqueName + ".rslt", true))
                        {
                            uniqueName = expName + " #" + (delta + uniqueNumber);
                            delta++;
                        }
                    }
                    catch (RemotingException )
                    {
                        // Shouldn't really happen, but if server is not connected, just ignore the error...
                        uniqueName = null;
                    }
                }
            }
            else
            {
                // Look in the file system for a unique file name
                uniqueName = FileUtilities.CreateUniqueFileName(experimentFolderPath, defaultName, ".rslt");
            }

            if (uniqueName != null)
                defaultName = uniqueName;

            return defaultName;
        }

        private void ControllerUpdaterRun()
        {
            string sourcePath = LabAssistantSettings.ApplicationDataFolder + "\\Controllers";
            string[] sourcePaths;
            string sharedDataFolder = LabAssistantSettings.SharedApplicationDataFolder;
            if (sharedDataFolder != null)
            {
                sharedDataFolder = sharedDataFolder + "\\Controllers";
                sourcePaths = new string[2];
                sourcePaths[0] = sourcePath;
                sourcePaths[1] = sharedDataFolder;
            }
            else
            {
                sourcePaths = new string[1];
                sourcePaths[0] = sourcePath;
            }

            while (true)
            {
                FileUtilities.waitForFileChange(sourcePaths, true, true); // Rescan if files are added
                // Only clears the cached arrays; the rescan happens on the next request. This
                // method runs in an endless loop and never returns.
                allControllerInfos = null;
                allControllerCategories = null;
            }
        }

        #region Experiment Interruption
        /// <summary>
        /// Called when an experiment is removed. Used to clean up the control panel client cache
        /// </summary>
        private static void ExperimentTracker_ExperimentRemoved(object source, GaltaVan.LabAssistant.Experiments.ExperimentEventArgs e)
        {
            ExperimentControllerClientCache cache = null;
            lock (syncRoot)
            {
                Guid expId = e.ExperimentId;
                // The cache is taken out under the lock but disposed outside it, so code running
                // during Dispose cannot block other users of syncRoot.
                if (clientCaches.ContainsKey(expId))
                {
                    cache = clientCaches[expId];
                    clientCaches.Remove(expId);
                }
            }

            if (cache != null)
                cache.Dispose();
        }

        #endregion

        private sealed class InterruptedExperiment
        {
            internal InterruptedExperiment(HeadedValue data, DateTime modificationTime, string fileName)
            {
                this.data = data;
                this.modificationTime = modificationTime;
                this.fileName = fileName;
            }
            internal HeadedValue data;
            internal DateTime modificationTime;
            internal string fileName;
        }

        private sealed class CategoryComparer : IComparer
        {
            public int Compare(object obj1, object obj2)
            {
                // Plain string ordering of categories. Both comparers assume non-null Category and
                // Name values.
                return ((ExperimentControllerInfo)obj1).Category.CompareTo(((ExperimentControllerInfo)obj2).Category);
            }
        }

        private sealed class NameComparer : IComparer
        {
            public int Compare(object obj1, object obj2)
            {
                return ((ExperimentControllerInfo)obj1).Name.CompareTo(((ExperimentControllerInfo)obj2).Name);
            }
        }
    }
}
