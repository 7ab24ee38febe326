/*
 * Binds a Windows Forms control to one or more dataset Values, pushes their contents into the
 * control and writes the control's edits back into them. GetDataSetValues resolves the Values from
 * an explicitly set array, or by looking up DataSetKey in a value provider. That provider is
 * either set directly or found on the nearest parent, and the result is cached in extractedValues
 * until the key, provider or activation changes. UpdateSubscription does nothing until Active is
 * true; then it re-attaches change handlers and transfers the Values to the control.
 * TransferToControl raises settingValue so that a control echoing its new value through
 * transferToDataSet is ignored.
 */
namespace GaltaVan.LabAssistant.UI {
	using System;
	
	using System.Windows.Forms;
	using System.ComponentModel;

	using GaltaVan.Util;
	using GaltaVan.UI;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.DataSets;


    /// <summary>
    /// Class for subscribing a control to a dataset value via a specified key.
    /// The subscriber "wakes up" and transfers a value to the associated control
    /// when the associated non-empty DataSet and a valid key is specified in the
    /// property Key.
    /// </summary>
    internal class ControlSubscriber : ValueSubscriberAdapter
                                    , IDisposable
                                    {
        /**** Subscribe Errors ****/
        
        /// <summary>
        /// <code>SE_NONE = 0</code>,
        /// indicating that subscription succeeded.
        /// </summary>
        internal const int SE_NONE = 0;
        
        /// <summary>
        /// <code>SE_NO_DATASET = 1</code>,
        /// indicating that subscription failed
        /// because the control has no value source.
        /// </summary>
        internal const int SE_NO_DATASET = 1;
        
        /// <summary>
        /// <code>SE_ILLEGAL_KEY = 2</code>, indicating
        /// that subscription failed because
        /// of an illegal key.
        /// </summary>
        internal const int SE_ILLEGAL_KEY = 2;
        
        /// <summary>
        /// <code>noDataSetError = "<No DataSet>"</code>
        /// used for the field <code>subscribeErrorMsg</code>
        /// of <code>Controller</code>.
        /// </summary>
        internal const string noDataSetError =
            "<No DataSet>";
        
        /// <summary>
        /// <code>illegalSubscriptionKeyError = "<Illegal subscription key>"</code>
        /// used for the field <code>subscribeErrorMsg</code>
        /// of <code>Controller</code>.
        /// </summary>
        internal const string illegalSubscriptionKeyError =
            "<Illegal subscription key>";


        /**** Private fields ****/


        /**
         * Flag to indicate subscription error
         */      
        private int subscribeError;
        
        /**
         * the data set this control is subscribed to
         */
        private IMultiValueProvider multiValueProvider;
        /**
         * the dataset field key to subscribe to
         */
        private Value[] dataSetValues;
        /// <summary>
        /// Key passed to the provider's GetValues; a null or empty key resolves no Values unless
        /// dataSetValues is set.
        /// </summary>
        private string m_dataSetKey;
        
        /**
         * flag to tell whether to subscribe or just to update once.
         */
        private bool m_subscribe;

		/// <summary>
		/// Read-only state applied when no explicitly set Value is itself read-only; any read-only
		/// Value forces the control read-only.
		/// </summary>
		private bool readonlyDefault;
        
        /// <summary>
        /// Values whose ValueChanged currently has value_ValueChanged attached; non-null means
        /// subscribed, and StopSubscription detaches from exactly this array.
        /// </summary>
        private Value[] subscriptionValues;
                
        private Control control;
        
        /// <summary>
        /// Cache of the last GetDataSetValues result, cleared by ClearValueCache so the next call
        /// resolves again.
        /// </summary>
        private Value[] extractedValues;

		/// <summary>
		/// True only while TransferToControl runs; transferToDataSet returns early meanwhile, so a
		/// control reporting its new content does not write it back into the dataset.
		/// </summary>
		private bool settingValue;

		/// <summary>
		/// Array last passed to TransferToControl; UpdateSubscription compares it element by
		/// element to notice that the resolved Values changed.
		/// </summary>
		private Value[] lastTransferredValues = new Value[0];
		/// <summary>
		/// Set once a resolution has found at least one Value. Afterwards an empty resolution is
		/// still transferred, which resets the control instead of leaving stale content.
		/// </summary>
		private bool hasBeenActive;
		/// <summary>
		/// Gates UpdateSubscription completely; while false no handlers are attached by it and
		/// nothing is transferred.
		/// </summary>
		private bool active;
		private EventHandler valueChangedImpl;
		/// <summary>
		/// A listener alone makes UpdateSubscription subscribe to the Values even when Subscribe is
		/// false, so each add or remove re-runs it without forcing a transfer.
		/// </summary>
		internal event EventHandler ValueChanged {
			add {
				valueChangedImpl += value;
				UpdateSubscription(false);
			}

			remove {
				valueChangedImpl -= value;
				UpdateSubscription(false);
			}
		}

        /******* constructors ********/
        
        internal ControlSubscriber(Control control){
            this.control = control;
        }
		
		/// <summary>
		/// Returns the runtime type shared by every element, or null when the array is null, empty,
		/// contains a null or mixes types. Example: {FloatValue, FloatValue} gives the FloatValue
		/// type; {FloatValue, IntegerValue} gives null.
		/// </summary>
		private Type GetCommonType(Value[] values) {
			Type dataSetValueType = null;
			if ( values == null ) {
				return null;
			}

			for ( int i = 0; i < values.Length; i++ ) {
				if ( values[i] != null ) {
					if ( dataSetValueType == null ) {
						dataSetValueType = values[i].GetType();
					}
					else if ( dataSetValueType != values[i].GetType() ) {
						dataSetValueType = null;
						break;
					}
				}
				else {
					dataSetValueType = null;
					break;
				}
			}

			return dataSetValueType;
		}

    
        /// <summary>
        /// Picks the branch from the first element's type and the setter interface the control
        /// implements. A valid common value from DataSetUtil is set; otherwise the control is set
        /// undefined. Mixed, empty or null-containing arrays make a primitive-settable control
        /// undefined. When no branch applies, an IGenericMultiValueSettable control receives the
        /// raw array.
        /// </summary>
        private void TransferToControl(Value[] values){
            this.settingValue = true;

			// Recorded before any conversion so UpdateSubscription compares against what was last
			// shown, even when no branch transferred.
			this.lastTransferredValues = values;
			Type dataSetValueType = GetCommonType(values);
			
			bool transferred = false;
			if ( dataSetValueType != null ) {
				if ( values[0] is FloatValue ) {
					if ( control is IFloatValueSettable ) {
						DoubleEx dval = DataSetUtil.GetCommonFloat(values);
						if ( dval.Valid ) {
							((IFloatValueSettable)control).setValue(dval.Value);
						}
						else {
							((IFloatValueSettable)control).setUndefined(true);
						}
						transferred = true;
					}
				}
				else if ( values[0] is IntegerValue ) {
					if ( control is IIntegerValueSettable ) {
						IntEx ival = DataSetUtil.GetCommonInt(values);
						if ( ival.Valid ) {
							((IIntegerValueSettable)control).setValue(ival.Value);
						}
						else {
							((IIntegerValueSettable)control).setUndefined(true);
						}
						transferred = true;
					}
				}
				else if ( values[0] is BooleanValue ) {
					if ( control is IBooleanValueSettable ) {
						BooleanEx bval = DataSetUtil.GetCommonBool(values);
						if ( bval.Valid ) {
							((IBooleanValueSettable)control).setValue(bval.Value); 
						}
						else {
							((IBooleanValueSettable)control).setUndefined(true);
						}
						transferred = true;
					}
				}
				else if ( values[0] is StringValue ) {
					if ( control is IStringValueSettable ) {
						String val = DataSetUtil.GetCommonString(values);
						// For strings a null common value stands for no single agreed value, so
						// the control is set undefined.
						if ( val != null ) {
							((IStringValueSettable)control).setValue(val);
						}
						else {
							((IStringValueSettable)control).setUndefined(true);
						}
						transferred = true;
					}
				}
			}
			else if ( control is IPrimitiveValueSettable ) {
				((IPrimitiveValueSettable)control).setUndefined(true);
				transferred = true;
			}

			// Reached when the types are shared but the control lacks the matching primitive
			// setter, or when the control is not primitive-settable at all.
			if ( !transferred && control is IGenericMultiValueSettable ) {
				((IGenericMultiValueSettable)control).SetValues(values);
			}
            this.settingValue = false;
        }
        
        /// <summary>
        /// Attached to every subscribed Value. Events from Values outside the current
        /// subscriptionValues are ignored. On a match the whole array is re-transferred only when
        /// Subscribe is on, while ValueChanged listeners are notified either way.
        /// </summary>
        private void value_ValueChanged(
            object source,
            ValueChangedEventArgs e
        ){
			bool foundValue = false;
			if (subscriptionValues != null) {
				for (int i=0;i<subscriptionValues.Length;i++) {
					// Reference comparison: only the very Value objects subscribed to count.
					if (subscriptionValues[i] == e.Value) {
						foundValue = true;
						break;
					}
				}
			}
		    if (foundValue) {
                if (m_subscribe) {
                    TransferToControl(subscriptionValues);
                }
				
				if (this.valueChangedImpl != null) {
					this.valueChangedImpl(this,EventArgs.Empty);
				}
			}
        }
    
		/// <summary>
		/// Stores the array as subscriptionValues after registering the handler on each Value with
		/// AddMainThread; null clears the subscription.
		/// </summary>
		private void StartSubscription(Value[] values){
			if (values != null) {
				for (int i=0;i<values.Length;i++) {
					values[i].ValueChanged.AddMainThread(new ValueChangedEventHandler(value_ValueChanged));
				}
				subscriptionValues = values;
			}
			else { 
				subscriptionValues = null;
			}
		}

		/// <summary>
		/// Detaches the handler from the same array it was attached to, then marks the subscriber
		/// as not subscribing.
		/// </summary>
		private void StopSubscription() {
			if (isSubscribing()) { 
				
				for (int i=0;i<subscriptionValues.Length;i++) {
					subscriptionValues[i].ValueChanged.Remove(new ValueChangedEventHandler(value_ValueChanged));
				}
				subscriptionValues = null;
			}
		}
    
        /// <summary>
        /// Converts a control value to DoubleEx. null, an empty string or an unknown type give
        /// Undefined; CBoolean true gives 1.0. Non-empty strings are parsed with the current
        /// culture.
        /// </summary>
        private static GaltaVan.Util.DoubleEx toDouble(Object val){
            if(val == null){
                return DoubleEx.Undefined;
            }
            else if(val is CDouble){
                return CDouble.ToDoubleEx((CDouble)val);
            }
			else if (val is DoubleEx) {
				return (DoubleEx)val;
			}
            else if(val is CInteger){
                return new DoubleEx(((CInteger)val).intValue());
            }
            else if(val is CBoolean){
                return new DoubleEx(((CBoolean)val).booleanValue() ? 1d : 0d);
            }
            else if(val is String){
                String sVal = (String)val;
                if(sVal.Length > 0){
                    // double.Parse uses the current culture and throws FormatException on bad
                    // text. That exception is reported by transferToDataSet. An empty string
                    // means undefined instead.
                    return new DoubleEx(double.Parse(sVal));    
                }
                else {
                    return DoubleEx.Undefined;
                }
            }
            else {
                return DoubleEx.Undefined;
            }
        }
        
        /// <summary>
        /// CDouble is truncated toward zero by the int cast, so 2.9 gives 2 and -2.9 gives -2. null
        /// and CInteger pass through unchanged; an empty string or unknown type gives null.
        /// Unparsable text throws FormatException, which transferToDataSet reports.
        /// </summary>
        private static CInteger toInteger(Object val){
            if(val == null || val is CInteger){
                return (CInteger)val;
            }
            else if(val is CDouble){
                return new CInteger((int)((CDouble)val).doubleValue());
            }
            else if(val is CBoolean){
                return new CInteger(((CBoolean)val).booleanValue()? 1 : 0);
            }
            else if(val is String){
                String sVal = (String)val;
                if(sVal.Length > 0){
                    return new CInteger(Int32.Parse(sVal));    
                }
                else {
                    return null;
                }
            }
            else {
                return null;
            }
        }
        
        /// <summary>
        /// Any non-zero number gives true, so 0.5 gives true. Strings go through Boolean.Parse,
        /// which accepts only true or false text in any letter case and throws FormatException
        /// otherwise.
        /// </summary>
        private static CBoolean toBoolean(Object val){
            if(val == null || val is CBoolean){
                return (CBoolean)val;
            }
            else if(val is CInteger){
                return new CBoolean(((CInteger)val).intValue() != 0);
            }
            else if(val is CDouble){
                return new CBoolean(((CDouble)val).doubleValue() != 0.0);
            }
            else if(val is String){
                String sVal = (String)val;
                if(sVal.Length > 0){
                    return new CBoolean(Boolean.Parse(sVal));    
                }
                else {
                    return null;
                }
            }
            else {
                return null;
            }
        }
        
        /// <summary>
        /// null passes through, so a StringValue can be set to null.
        /// </summary>
        private static String ToString(Object val){
            return val != null ? val.ToString() : null;
        }

		/// <summary>
		/// Checks only the control itself, in this order, and the first match wins. Single
		/// providers and dataset providers are wrapped in multi-value adapters.
		/// </summary>
		private static IMultiValueProvider NonRecursiveExtractMultiValueProvider(Control ctrl) {
			// First try see if the control is a IMultiValueProvider
			if ( ctrl is IMultiValueProvider ) {
				return (IMultiValueProvider)ctrl;
			}

			// Next try to see if the control is a IValueProvider
			if ( ctrl is IValueProvider ) {
				return new SingleMultiValueProvider((IValueProvider)ctrl);
			}
			
			// Next deal see if the control is a IMultiDataSetProvider
			if ( ctrl is IMultiDataSetProvider ) {
				return new MultiDataSetValueProvider((IMultiDataSetProvider)ctrl);
			}

			// Next deal with the IDataSetProvider since the old form framework
			// supported some quirks when handling the DataSet.
			if ( ctrl is IDataSetProvider ) {
				DataSet ds = ((IDataSetProvider)ctrl).getDataSet();

				// To support control without a child to give them a value provider
				// the old form framework supported setting the Control.DataSet
				// property to null. Therefore this is allowed here too
				if ( ds != null ) {
					// A null DataSet returns null, so ExtractMultiValueProvider keeps searching
					// outer parents.
					return new DataSetValueProvider(ds);
				}
				else {
					return null;
				}
			}

			// No matching control has been found
			return null;
		}

        // Finds the value provider of the nearest parent of the control
        private static IMultiValueProvider ExtractMultiValueProvider(Control ctrl){
			// Iterate through all parents
			for ( Control parent = ctrl.Parent; parent != null; parent = parent.Parent ) {
				// The control may have a value provider child assigned using the control
				// tracker. In that case check all these controls
				Control[] extracted = ExtractedControlsTracker.getControlSources(parent);
				// The walk starts at ctrl.Parent, never ctrl itself. For each parent, its tracked
				// source controls are checked before the parent.
				if ( extracted != null ) {
					for ( int i = 0; i < extracted.Length; i++ ) {
						IMultiValueProvider ivp = GaltaVan.LabAssistant.UI.ControlSubscriber.NonRecursiveExtractMultiValueProvider(extracted[i]);
						if ( ivp != null ) {
							return ivp;
						}
					}
				}
		
				IMultiValueProvider tmp = NonRecursiveExtractMultiValueProvider(parent);
				if ( tmp != null ) {
					return tmp;
				}
			}

			// No matching control has been found
			return null;
        }
        
        // PROPERTIES:
        public IMultiValueProvider MultiValueProvider {
			get { return this.multiValueProvider; }
			set {
				// Only a change of reference clears the cache and resolves again; the result
				// records whether any Value was found.
				if (this.multiValueProvider != value) {
					this.multiValueProvider = value;
					this.ClearValueCache();
					this.hasBeenActive = UpdateSubscription(true);
				}
			}
		}

        public IValueProvider ValueProvider {
            set {
                // Each call wraps the provider in a new adapter, so the MultiValueProvider
                // inequality check always passes for a non-null argument.
                this.MultiValueProvider =  value != null ? new SingleMultiValueProvider(value) : null;
            }
        }

        public DataSet DataSet {
            set {
                this.MultiValueProvider = value != null ? new DataSetValueProvider(value) : null;
            }
        }

        public DataSet[] DataSets {
            set {
                this.MultiValueProvider = value != null ? new MultiDataSetValueProvider(value) : null;
            }
        }

		/// <summary>
		/// Uses GetDataSetValues(false), so only an explicitly set array can force read-only;
		/// key-resolved Values leave the control at readonlyDefault.
		/// </summary>
		private void UpdateReadonly() {
			Value[] values = GetDataSetValues(false);
			if ( values == null ) {
				return;
			}

			bool isReadonly = this.readonlyDefault;
			for ( int i = 0; i < values.Length; i++ ) {
				Value val = values[i];
				if ( val.IsReadonly ) {
					isReadonly = true;
					break;
				}
			}

			if ( control is IReadonlySettable ) {
				((IReadonlySettable)control).Readonly = isReadonly;
			}
		}

		public bool ReadonlyDefault {
			get {
				return this.readonlyDefault;
			}

			set {
				this.readonlyDefault = value;

				// While the control is hosted in a designer, the read-only state is only stored,
				// not applied.
				ISite site = control.Site;
				if ( site == null || !site.DesignMode ) {
					UpdateReadonly();
				}
			}
		}

		/// <summary>
		/// An explicitly set provider takes precedence over the search through parents.
		/// </summary>
		private IMultiValueProvider ExtractMultiValueProvider() {
			IMultiValueProvider ivp = this.multiValueProvider;
			if ( ivp == null ) {
				ivp = ExtractMultiValueProvider(control);
			}

			return ivp;
		}

        // METHODS:
        private void transferToDataSet(Object val){
            if (this.settingValue) {
                return;
            }
            
            try {
				Value[] values = GetDataSetValues(true);
                if (values != null && values.Length > 0) {
					switch ( values[0].getType().Type ) {
						case DataType.FLOAT: {
								DoubleEx dval = toDouble(val);
								for ( int i = 0; i < values.Length; i++ ) {
									((FloatValue)values[i]).Set(dval);
								}
								break;
							}
						// A TimeValue is set through its FloatValue form with the same double
						// conversion as FLOAT.
						case DataType.TIME: {
								DoubleEx dval = toDouble(val);
								for ( int i = 0; i < values.Length; i++ ) {
									((FloatValue)((TimeValue)values[i])).Set(dval);
								}
								break;
							}
						case DataType.INTEGER: {
								CInteger ival = toInteger(val);
								for ( int i = 0; i < values.Length; i++ ) {
									((IntegerValue)values[i]).Set(ival);
								}
								break;
							}
						case DataType.BOOLEAN: {
								CBoolean bval = toBoolean(val);
								for ( int i = 0; i < values.Length; i++ ) {
									((BooleanValue)values[i]).Set(bval);
								}
								break;
							}
						case DataType.STRING: {
								String sval = ToString(val);
								for ( int i = 0; i < values.Length; i++ ) {
									((StringValue)values[i]).Set(sval);
								}
								break;
							}
					}
				
					// Runs even when the DataType matched no case, so those Values are flagged
					// without being set.
					for ( int i = 0; i < values.Length; i++ ) {
						DataSetUtil.FlagUserModified(values[i]);
					}
                }
            } 
            catch (DataSetException ex) {
             	Unexpected.exception(ex);
            }
            catch (InvalidCastException ex) {
            	Unexpected.exception(ex);
            }
            catch (FormatException ex) {
            	Unexpected.exception(ex);
            }
        }
        
        /// <summary>
        /// The typed overloads all funnel into the single Object-based conversion path.
        /// </summary>
        public void transferToDataSet(CDouble val){
            transferToDataSet((Object)val);
        }
               
        public void transferToDataSet(CInteger val){
            transferToDataSet((Object)val);
        }
        
        public void transferToDataSet(CBoolean val){
            transferToDataSet((Object)val);
        }
        
        public void transferToDataSet(String val){
            transferToDataSet((Object)val);
        }
        
        private bool isSubscribing(){
            return (subscriptionValues != null);
        }

		private void ClearValueCache() {
			extractedValues = null;
		}

		/// <summary>
		/// Order-sensitive, per-element reference equality; both arrays must be non-null.
		/// </summary>
		private bool AreValueSetsEqual(Value[] vals1, Value[] vals2) {
			if ( vals1.Length != vals2.Length ) {
				return false;
			}

			for ( int i = 0; i < vals1.Length; i++ ) {
				if ( vals1[i] != vals2[i] ) {
					return false;
				}
			}

			return true;
		}

        /// <summary>
        /// Drops any old subscription, resolves the Values and subscribes when Subscribe is on or
        /// ValueChanged has listeners. It transfers when forced, subscribed or the Values differ,
        /// then returns whether any Value was found. Example: first activation, key resolves two
        /// Values, no Subscribe or listeners: no handlers attached, one transfer, returns true.
        /// </summary>
        private bool UpdateSubscription(bool updateValue) {
			if ( !active ) {
				return false;
			}

			if ( isSubscribing() ) {
				StopSubscription();
			}

			Value[] values = GetDataSetValues(true);
			
			bool differentValues = !AreValueSetsEqual(values, lastTransferredValues);

			if (m_subscribe || this.valueChangedImpl != null) {
				StartSubscription(values);
			}

			// With nothing resolved and nothing ever found, the control keeps its initial content.
			if ( values.Length > 0 || this.hasBeenActive ) {
				if (m_subscribe || updateValue || differentValues ) {
					TransferToControl(values);
				}
			} 
			
			if ( values.Length > 0 ) {
				return true;
			}
			else {
				return false;
			}               
        }

		/// <summary>
		/// Setting true acts when inactive or when nothing has been found yet, so repeated true
		/// retries resolution. Setting false detaches handlers but keeps hasBeenActive.
		/// </summary>
		internal bool Active {
			get {
				return this.active;
			}

			set {
				if ( value ) {
					if ( !active || !hasBeenActive ) {
						this.active = true;
				
						this.ClearValueCache();

						// Passing !hasBeenActive forces a transfer the first time Values are
						// found; later activations transfer only when subscribed or the Values
						// differ.
						hasBeenActive = UpdateSubscription(!this.hasBeenActive);
					}
				}

				if ( !value && active ) {
					StopSubscription();
					this.active = false;
				}
			}

		}
    
        internal bool Subscribe {
            get {return m_subscribe;}
            set {
                m_subscribe = value;
                // Forces a transfer only if Values have been found before.
                UpdateSubscription(this.hasBeenActive);
            }
        }
        
        internal String DataSetKey {
            get {
                return m_dataSetKey;
            }
            set { 
                m_dataSetKey = value;
                // Dropping the explicit array lets the new key take effect in GetDataSetValues.
                this.dataSetValues = null;
				this.ClearValueCache();
				hasBeenActive = UpdateSubscription(true);
            }
        }

		internal bool HasValues {
			get {
				Value[] values = this.GetDataSetValues(true);
				return values.Length > 0;
			}
		}

		// Utilities to meet commonly used functionality
		internal DoubleEx CommonFloat {
			// Integer and boolean common values are widened, so true gives 1.0. Strings, mixed
			// types or disagreeing Values give Undefined.
			get {
				Value[] v = GetDataSetValues(true);

				Type dataSetValueType = GetCommonType(v);
				if ( dataSetValueType != null ) {
					if ( v[0] is FloatValue ) {
						return DataSetUtil.GetCommonFloat(v);
					}
					else if ( v[0] is IntegerValue ) {
						IntEx ival = DataSetUtil.GetCommonInt(v);
						if ( ival.Valid ) {
							return (DoubleEx)ival.Value;
						}
						else {
							return DoubleEx.Undefined;
						}
					}
					else if ( v[0] is BooleanValue ) {
						BooleanEx bval = DataSetUtil.GetCommonBool(v);
						if ( bval.Valid ) {
							return (DoubleEx)(bval.Value ? 1 : 0);
						}
						else {
							return DoubleEx.Undefined;
						}
					}
				}

				return DoubleEx.Undefined;
			}
		}

        /// <summary>
        /// Resolution order: a non-empty explicit array; with useKey false nothing else; then the
        /// cache; then key and provider lookup. A result containing null yields EmptyValues and is
        /// not cached, so the lookup is retried next call. An empty result is cached.
        /// </summary>
        internal Value[] GetDataSetValues(bool useKey){
			if ( dataSetValues != null && dataSetValues.Length > 0) {
				// Storing it in the cache also keeps extractedValues consistent with what callers
				// receive.
				extractedValues = dataSetValues;
				return dataSetValues;
			}
			else {
				if ( !useKey ) {
					return ControlSubscriber.EmptyValues;
				}
				
				// If a value has already been extracted use that instead of running
				// the code again
				if ( extractedValues != null ) {
					return extractedValues;
				}

                // If there's no key, we can't find the dataset value
                if((m_dataSetKey == null) || (m_dataSetKey.Length <= 0)){
                    return ControlSubscriber.EmptyValues;
                }
				
				// If we're looking for a value, we must have a valid provider too
                IMultiValueProvider ivp = ExtractMultiValueProvider();
                if(ivp == null) {
                    return ControlSubscriber.EmptyValues;
				}
				
				Value[] values = ivp.GetValues(m_dataSetKey);
				for ( int i = 0; i < values.Length; i++ ) {
					if ( values[i] == null ) {
						return ControlSubscriber.EmptyValues;
					}
				}

				extractedValues = values;
				return this.extractedValues;
			}
        }

		/// <summary>
		/// Returns null when nothing resolved; more than one Value throws
		/// InvalidOperationException.
		/// </summary>
		internal Value GetDataSetValue(bool useKey){
			Value[] values = this.GetDataSetValues(useKey);
			if ( values.Length == 1 ) {
				return values[0];
			}
			else if ( values.Length > 1 ) {
				throw new InvalidOperationException("Cannot retrieve a single Value when more than one is assigned.");
			}
			else {
				return null;
			}
		}

		/// <summary>
		/// Toggling clears the cache and re-runs UpdateSubscription, picking up a provider or
		/// Values that changed underneath. Does nothing while inactive.
		/// </summary>
		internal void FetchValues() {
			if ( this.Active ) {
				this.Active = false;
				this.Active = true;
			}
		}
		
		/// <summary>
		/// Copies the caller's array so later edits to it have no effect, and clears the key. An
		/// empty array behaves like null and resolves no Values.
		/// </summary>
		internal void SetDataSetValues(Value[] values){
			m_dataSetKey = null;
			if ( values != null ) {
				this.dataSetValues = new Value[values.Length];
				values.CopyTo(dataSetValues, 0);
			}
			else {
				this.dataSetValues = null;
			}
			this.ClearValueCache();
			hasBeenActive = UpdateSubscription(true);
		}
		
		internal void SetDataSetValue(Value value) {
			this.SetDataSetValues( value != null ? new Value[] { value } : null );
		}

		/// <summary>
		/// Works while inactive: transfers without subscribing, only once unless Subscribe is on.
		/// The read-only state is refreshed in every case.
		/// </summary>
		internal void UpdateValues() {
			if ( !active ) {
				if ( m_subscribe || !hasBeenActive ) {
					Value[] values = this.GetDataSetValues(true);
					if ( values.Length > 0 ) {
						this.hasBeenActive = true;
						TransferToControl(values);
					}
				}
			}

			UpdateReadonly();
		}
        
        internal SubscribeError getSubscribeError(){
            return (SubscribeError)this.subscribeError;
        }

        //preparing the dataset subscriber to be garbage-collected
        public void Dispose(){
			// Detaches the handler from the Values, so they no longer call into this subscriber.
			StopSubscription();
			this.dataSetValues = null;
			this.extractedValues = null;
        }

		/// <summary>
		/// Shared empty result; callers test Length rather than null.
		/// </summary>
		private static readonly Value[] EmptyValues = new Value[0];
    }

}
