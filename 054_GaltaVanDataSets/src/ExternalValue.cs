using System;
using GaltaVan.Util;
using GaltaVan.DataSets.Lock;

namespace GaltaVan.DataSets
{
    /// <summary> A reference to a value in an external RootReference.
	/// </summary>
	[Serializable]
	public class ExternalValue : WrappedValue
	{

        /// <summary>
        /// Saved under the name "ExternalValue"; RegisterType adds this object to the type manager.
        /// </summary>
        private static DataType extType = new WrappedType("ExternalValue", typeof(ExternalValue));

		private RootValue root = null;
        private string path = null;
        private string localizedPath = null;
		private bool saveInternally;
		private bool updateAutomatically;
        
        // not saved internally
        private bool autoUpdated;
        /// <summary>
        /// True until the first update after the root or path changes.
        /// </summary>
        private bool shouldUpdate; // This signifies that the value has never been updated

        private Value referencedValue;
        private bool usingInternalValue;
		
		// ***************************************************************************
		//  Constructors
		// ***************************************************************************

        public ExternalValue()
            : base(extType)
        {
        }
		
		public ExternalValue(RootReference root, string path, bool saveInternally, bool updateAutomatically)
            : base(extType)
		{
            // StopTracking is called on the passed reference before it is wrapped.
            this.root = RootValue.Create(root.StopTracking());
			this.path = path;
			
			// these values are not saved when written/read
			this.saveInternally = saveInternally;
			this.updateAutomatically = updateAutomatically;
            this.shouldUpdate = true;
		}

        public ExternalValue(RootReference root, string path, string localizedPath, Value referencedValue, bool isInternalValue, bool saveInternally, bool updateAutomatically)
            : base(extType)
        {
            this.root = RootValue.Create(root.StopTracking());
            this.path = path;
            this.usingInternalValue = isInternalValue;

            // these values are not saved when written/read
            this.saveInternally = saveInternally;
            this.updateAutomatically = updateAutomatically;
            this.referencedValue = referencedValue;
            // A caller that supplies the value needs no initial update; without one the first
            // access fetches it.
            this.shouldUpdate = this.referencedValue == null;

            if (localizedPath != null)
            {
                this.localizedPath = localizedPath;
            }
            else if (this.root != null)
            {
                try
                {
                    // Errors resolving the localized path are swallowed and leave it null.
                    this.localizedPath = root.GetLocalizedPath(path);
                }
                catch (DataSetException)
                {
                }
            }
        }

        public ExternalValue(Value referencedValue)
            : base(extType)
        {
            this.referencedValue = referencedValue;
            if (referencedValue != null)
            {
                // A value with no root can only be kept by saving it internally.
                this.saveInternally = true;
                this.usingInternalValue = true;
            }
        }

        public ExternalValue(ExternalValue other)
            : base(extType)
		{
			referencedValue = other.referencedValue;
			saveInternally = other.saveInternally;
			updateAutomatically = other.updateAutomatically;
			if (other.root != null)
                root = (RootValue)other.root.Clone();
			path = other.path;
			autoUpdated = other.autoUpdated;
            shouldUpdate = other.shouldUpdate;
			usingInternalValue = other.usingInternalValue;
            localizedPath = other.localizedPath;
		}
		
        protected override Value cloneMe()
		{
			return new ExternalValue(this);
		}

        // ***************************************************************************
        //  Accessors
        // *************************************************************************** 

		/// <summary> Forces an update of the referenced value.
		/// NOTICE: Should make sure that the root reference has been accessed (downloaded) when this value is updated.
		/// </summary>
        public void UpdateReferencedValue(bool allowUI)
        {
            using (this.Lock(LockType.READ))
            {
                if (root != null)
                {
                    // Resolving may prompt the user only when allowUI is true.
                    root.Resolve(allowUI, true);
                    RootReference resolvedRoot = root.RootReference;
                    if (resolvedRoot != null)
                    {
                        try
                        {
                            // Use the root value
                            usingInternalValue = false;
                            // The old value and path are cleared before fetching, so a failed
                            // fetch leaves both null rather than stale.
                            referencedValue = null;
                            localizedPath = null;
                            // Proceed only of there is path to pick a value out of
                            if (path != null)
                            {
                                referencedValue = resolvedRoot.GetValue(path);
                                localizedPath = resolvedRoot.GetLocalizedPath(path);
                            }
                        }
                        catch (DataSetException)
                        {
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Forces an automatic update of the value if updateAutomatically is true.
		/// </summary>
        public void AutoUpdateReferencedValue(bool allowUI)
        {
            using (this.Lock(LockType.READ))
            {
                // Runs once after a change; with updateAutomatically it also refreshes an internal
                // copy, once per instance.
                if (shouldUpdate
                    || (updateAutomatically && !autoUpdated && usingInternalValue))
                {
                    UpdateReferencedValue(allowUI);
                    // Set even when the update failed, so a failing root is not retried on every
                    // access.
                    autoUpdated = true;
                    shouldUpdate = false;
                }
            }
        }

        public Value GetReferencedValue(bool allowUI)
        {      
            using (this.Lock(LockType.READ))
            {
                AutoUpdateReferencedValue(allowUI);
                return referencedValue;
            }
        }

		/// <summary> Returns true if this reference is using its own stored copy of the
		/// referenced value, false if this is a real reference. In either case, it may
		/// othe. getValue() force an autoupdate.
		/// </summary>
        public bool IsUsingInternalValue
        {
            get
            {
                using (this.Lock(LockType.READ))
                {
                    AutoUpdateReferencedValue(false);
                    return usingInternalValue;
                }
            }
        }

		/// <summary> Returns the root reference of the referenced value.
		/// </summary>
		/// <returns> May be null if the value the reference refers to is undefined.
		/// </returns>
		/// <throws>  DataSetException Thrown on various errors when trying to resolve the  </throws>
		/// <summary>      reference.
		/// </summary>
        public RootReference GetRootReference(bool allowUI)
        {
            using (this.Lock(LockType.READ))
            {
                AutoUpdateReferencedValue(allowUI);
                if (root != null)
                    return root.RootReference;

                return null;
            }
        }

		/// <summary> Sets the root reference that this external value should refer to.
		/// 
		/// At least one call to setRootReference should be made to make this ExternalValue valid. 
		/// </summary>
        public void SetRootReference(RootReference rootRef)
        {
            using (this.Lock(LockType.WRITE))
            {
                RootReference oldRoot = null;
                if (this.root != null)
                    oldRoot = this.root.RootReference;
                // Compared by reference; a different reference clears the path, since it belonged
                // to the old root.
                if (rootRef != oldRoot)
                {
                    path = null;
                    root = RootValue.Create(rootRef);
                    referencedValue = null;
                    shouldUpdate = true;
                    flagModified();
                }
            }
        }

        public RootValue RootValue
        {
            get
            {
                using (this.Lock(LockType.READ))
                {
                    AutoUpdateReferencedValue(false); // To make sure RootValue is up to date.
                    return root;
                }
            }
            set
            {
                using (this.Lock(LockType.WRITE))
                {
                    if (this.root != value)
                    {
                        this.root = value;
                        this.referencedValue = null;
                        this.autoUpdated = false;
                        // No update is scheduled when there is no root to resolve.
                        this.shouldUpdate = root != null && root.RootReference != null;
                        flagModified();
                    }
                }
            }
        }

        public string RootName
        {
            get
            {
                using(this.Lock(LockType.READ))
                {
                    AutoUpdateReferencedValue(false);
                    if (root != null)
                        return root.RootName;
                    return null;
                }
            }
        }

        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                using (this.Lock(LockType.WRITE))
                {
                    if (!string.Equals(path, value))
                    {
                        path = value;
                        referencedValue = null;
                        autoUpdated = false;
                        shouldUpdate = root != null && root.RootReference != null;
                        flagModified();
                    }
                }
            }
        }

        public string LocalizedPath
        {
            get
            {
                return localizedPath;
            }
            set
            {
                using (this.Lock(LockType.WRITE))
                {
                    if (!string.Equals(localizedPath, value))
                    {
                        localizedPath = value;
                        flagModified();
                    }
                }
            }
        }

        public bool SaveInternally
        {
            get
            {
                return saveInternally;
            }
            set
            {
                using (this.Lock(LockType.WRITE))
                {
                    // Ignored when there is no root, since without one the value is always saved
                    // internally.
                    if (root != null && saveInternally != value)
                    {
                        saveInternally = value;
                        flagModified();
                    }
                }
            }
        }
		
		
		/// <summary> Sets the Value to be locally contained by this externalValue. This is the same
		/// as the setRootReference(RootReference) function except that it is typesafe
		/// and is protected against OutOfMemory exceptions that could be caused by
		/// creating references to rootless datasets.
		/// 
		/// NOTICE: This function assumes that the explicitly specifed value does not belong
		/// to any other hierarchy. This assumption is not checked and not fulfilling it
		/// might cause hierarchy violations if the Value is present on multiple branches.
		/// </summary>
        public void SetReferencedValue(Value value)
        {
            using (this.Lock(LockType.WRITE))
            {
                // Detect any real change anyway
                if (this.referencedValue != value)
                {
                    this.referencedValue = value;
                    // Force these attributes to corresponds to a value contained in this xvalue
                    usingInternalValue = true;
                    saveInternally = true;
                    updateAutomatically = false;
                    // The value is now owned here, so the root, path and auto-update are dropped
                    // together.
                    root = null;
                    path = null;
                    flagModified();
                }
            }
        }
		
		/// <summary>
		/// If updateAutomatically is enabled then if the chached referenced value is
		/// possibly out of date it will be updated first time it is requested.
		/// </summary>
		public bool UpdateAutomatically
		{
			get
			{
				return updateAutomatically;
			}
			set
			{
                using (this.Lock(LockType.WRITE))
                {
                    if (value != updateAutomatically)
                    {
                        updateAutomatically = value;
                        flagModified();
                    }
                }
			}
		}

        public void Set(ExternalValue other)
        {
            using (this.Lock(LockType.WRITE))
            {
                this.referencedValue = other.referencedValue;
                this.saveInternally = other.saveInternally;
                this.updateAutomatically = other.updateAutomatically;
                if (other.root != null)
                    this.root = (RootValue)other.root.Clone();
                else
                    this.root = null;
                this.path = other.path;
                this.autoUpdated = other.autoUpdated;
                this.shouldUpdate = other.shouldUpdate;
                this.usingInternalValue = other.usingInternalValue;
                this.localizedPath = other.localizedPath;
                flagModified();
            }
        }

        // ***************************************************************************
        //  Internal reference resolving
        // ***************************************************************************

        protected override Value getValue()
        {
            DataSet val = new DataSet();
            val.BeginBuild();

            // Root, path and flags are saved only as a pair; a root with no path is not written.
            if (root != null && path != null)
            {
                val.addValue(root, "root");
                val.SetStringConstant("path", path);
                val.SetBooleanConstant("saveInternally", saveInternally);
                val.SetBooleanConstant("updateAutomatically", updateAutomatically);
            }
            val.SetStringConstant("localizedPath", localizedPath);

            // The referenced value is fetched with auto-update, without UI, so it is current when
            // saved.
            if (saveInternally && referencedValue != null)
            {
                Value toWrite = GetReferencedValue(false);
                val.addValue(toWrite, "internalValue");
            }
            val.EndBuild();

            return val;
        }
        protected override void setValue(Value value)
        {
            try
            {
                // Fields default to an internal value, so a DataSet missing any key reads as a
                // locally held value.
                this.root = null;
                this.path = null;
                this.saveInternally = true;
                this.updateAutomatically = false;
                referencedValue = null;
                usingInternalValue = true;

                DataSet vals = (DataSet)value;
                if (vals.exists("root"))
                    this.root = (RootValue)vals.getValue("root");
                if (vals.exists("path"))
                    this.path = vals.getString("path");
                if (vals.exists("saveInternally"))
                    this.saveInternally = vals.getRawBoolean("saveInternally");
                if (vals.exists("updateAutomatically"))
                    this.updateAutomatically = vals.getRawBoolean("updateAutomatically");
                if (vals.exists("localizedPath"))
                    this.localizedPath = vals.getString("localizedPath");
                else if (vals.exists("localizedName"))
                    this.localizedPath = vals.getString("localizedName"); // Retain backwards compatibility

                if (vals.exists("internalValue"))
                    this.referencedValue = vals.getValue("internalValue");
                this.shouldUpdate = this.root != null && this.referencedValue == null;
            }
            catch (System.InvalidCastException)
            {
                // A wrapped value that is not a DataSet, or holds fields of the wrong type, throws
                // here.
                throw new DataSetException("Type mismatch when setting value for ExternalValue");
            }
        }
		
		// ***************************************************************************
		//  Misc methods
		// *************************************************************************** 
		
		/// <summary> Begins a write lock on the value. Optimized to not need unnecessary locks.
		/// </summary>
        protected override void beginWriteLock()
		{
            base.beginWriteLock();
			hasBeenModified = false;
		}
		
        public static void RegisterType()
        {
            DataTypeManager.register(extType);
        }
	}
}
