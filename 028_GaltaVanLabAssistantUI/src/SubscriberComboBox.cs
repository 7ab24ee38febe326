/*
 * Shows a dataset value in a combo box bound through a ControlSubscriber, in one of two modes.
 * Enumerated mode fills a DropDownList with enum constants and holds an integer value; text mode
 * allows free typing, with a registry-backed string history tracked while the control is shown.
 * updateHistory picks the mode from every value the subscriber returns. The value lives in
 * m_Value, m_IntValue and m_Undefined. convertValueToString writes them to the control with
 * convertingValue set, so the change events it causes are not taken as user edits. User edits in
 * the change handlers update those fields and set modified, and TransferToDataSet later sends the
 * value on change or on leave. An optional checkout handler can cancel an edit by restoring the
 * last text and index.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;

using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// A subscribing combo box (with history).
	///
	/// </summary>
	public class SubscriberComboBox : System.Windows.Forms.ComboBox, ISubscriberControl, IDisplayStateListener, IIntegerValueSettable, IFloatValueSettable, IStringValueSettable, IPrimitiveValueSettable, IReadonlySettable {
	    // when not displayed the subscription is unsubscribed
		private ControlSubscriber subscriber;

		public SubscriberComboBox() {
		    subscriber = new ControlSubscriber(this);
		}
		
		#region Properties

		/// <summary>
		/// Specifies if the control should be subscribed to it's dataset value
		/// </summary>
		[DefaultValue(false)]
		[Category("Behavior")]
		public bool Subscribe {
			get { return subscriber.Subscribe; }
			set { subscriber.Subscribe = value; }
		}

		ValueTransfer m_valueTransfer = ValueTransfer.None;

		[Category("Behavior"), 
		 DefaultValue(ValueTransfer.None)]
		public ValueTransfer ValueTransfer {
			get { return m_valueTransfer; }
			set { m_valueTransfer = value; }
		}
		
		/// <summary>
		/// Loads new values from the dataset. This feature is
		/// only useful when the control is no longer subscribing (because a
		/// dataset was not loaded or it includes new cooperating devices).
		/// </summary>
		public void FetchValues() {
		    if ( subscriber.Active ) {
		        ((IDisplayStateListener)this).OnHide();
		        ((IDisplayStateListener)this).OnShow();
			}
        }
        
		bool m_wantReturn;
		public bool WantReturn {
			get { return m_wantReturn; }
			set { m_wantReturn = value; }
		}

		[Category("Data")]
		[DefaultValue("")]
		public string DataSetKey {
			get { return subscriber.DataSetKey; }
			set {
				// A new key can change the mode, so the mode is settled again before the display
				// is refreshed.
				subscriber.DataSetKey = value;		        
				updateHistory();
				convertValueToString();
			}
		}

        public Value GetDataSetValue(bool useKey) {
            return subscriber.GetDataSetValue(useKey);
        }

        public Value[] GetDataSetValues(bool useKey) {
            return subscriber.GetDataSetValues(useKey);
        }

        public void SetDataSetValue( Value value ) {
            subscriber.SetDataSetValue(value);
	        updateHistory();
            convertValueToString();

        }

        public void SetDataSetValues( Value[] value ) {
            subscriber.SetDataSetValues(value);
	        updateHistory();
            convertValueToString();
        }

        public bool ReadOnlyDefault {
            get { return subscriber.ReadonlyDefault; }
            set { subscriber.ReadonlyDefault = value; }
        }

		/// <summary>
		/// When set, each user text change is first undone and this handler is asked; true keeps
		/// the edit and drops the handler, so it is consulted only once, while false discards the
		/// edit.
		/// </summary>
		AcceptEventHandler checkoutHandler = null;

		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler = checkoutHandler;
		}

		string historyName = null;
		GaltaVan.LabAssistant.Util.IStringHistory stringHistory = null;
		/// <summary>
		/// settingHistory breaks the recursion with setEnumConstants, which calls back with null. A
		/// null name is only recorded; history tracking is changed only for a non-null name.
		/// </summary>
		public void setHistoryName( string historyName ) {
		    if ( settingHistory )
		        return;
			this.historyName = historyName; 		    
		    if ( historyName == null )
		        return;
			settingHistory = true;

			// Leaves enumerated mode and empties the item list; its inner setHistoryName(null)
			// returns at the guard.
			setEnumConstants(null);			    

			// A tracker is attached only while the control is shown, so the old one is stopped
			// before the history is swapped.
			if ( stringHistory != null && isShown ) {
				ComboBoxHistoryTracker.stopHistoryTracking(this);
			}
			
			stringHistory = null;
			if ( historyName != null) {
				stringHistory = GaltaVan.LabAssistant.Util.RegistryStringHistory.getHistoryOf(historyName);
			}
			if ( stringHistory != null && isShown ) {
	            ComboBoxHistoryTracker.trackHistory(this, stringHistory);
			}
			this.historyName = historyName;
			
			// DropDown permits free typing, unlike the DropDownList set by enumerated mode.
			this.DropDownStyle = ComboBoxStyle.DropDown;
			settingHistory = false;
	    }

		GaltaVan.DataSets.EnumConstant[] enumConstants = null;
		/// <summary>
		/// Rebuilds the items and selects the last constant equal to IntValue, or -1 when none
		/// matches; e.g. constants 1, 2, 4 with IntValue 2 select index 1.
		/// </summary>
		public void setEnumConstants( GaltaVan.DataSets.EnumConstant[] enumConstants ) {
			this.enumConstants = enumConstants;
			if ( enumConstants != null) 
				this.DropDownStyle = ComboBoxStyle.DropDownList;

			// Clears the history name unless a setHistoryName call is already in progress.
			setHistoryName(null);			    

			Items.Clear();		

			if ( enumConstants != null) {
				int selection = -1;
				for ( int i=0; i<enumConstants.Length; ++i) {
					Items.Add( enumConstants[i].getString( ));
					if ( enumConstants[i].getConstant( ) == IntValue)
						selection = i;
				}
				SelectIndex( selection);
			}
		}

		public string getHistoryName() {
		    return historyName;
		}

		public GaltaVan.DataSets.EnumConstant[] getEnumConstants() {
		    return enumConstants;
		}

		bool isShown = false;

		/// <summary>
		/// Settles the mode from all subscribed values and returns true when either mode was found;
		/// the locals shadow the fields of the same names.
		/// </summary>
		private bool updateHistory() {
		    string historyName = null;
		    GaltaVan.DataSets.EnumConstant[] enumConstants = null;
		    
		    GaltaVan.DataSets.Value[] allValues = subscriber.GetDataSetValues(true);
		    
		    // Enumerated mode needs the first value to carry enums. Every later value that has
		    // enums must match that list element by element. Values without enums are skipped, so
		    // [enum list L, string] keeps L, while [string, enum list] gives none.
		    if ( allValues.Length > 0 ) {
		        for ( int i=0; i<allValues.Length; ++i ) {
		            GaltaVan.DataSets.Value dsValue = allValues[i];
		            if ( dsValue is GaltaVan.DataSets.IntegerValue ) {
		                GaltaVan.DataSets.IntegerValue intValue = 
		                    (GaltaVan.DataSets.IntegerValue)dsValue;
                        if ( intValue.hasEnums()) {
                            if ( enumConstants == null ) {
                                if ( i == 0 ) {
                                    enumConstants = intValue.getEnums();
                                } else {
                                    // Cannot negotiate
                                    break;
                                }
                            } else {
                                GaltaVan.DataSets.EnumConstant[] newConstants =
                                    intValue.getEnums();
                                if ( enumConstants.Length != newConstants.Length ) {
                                    enumConstants = null;
                                    // Cannot negotiate
                                    break;                                    
                                }
                                for ( int j=0; j<newConstants.Length; ++j ) {
                                    // The equals must insure that the enumerated constants are
                                    // combined in a suitable manner.
                                    if ( !newConstants[j].Equals(enumConstants[j])) {
                                        // This break leaves only the inner loop; the next value
                                        // with enums then hits the i != 0 branch, and the result
                                        // stays null in either case.
                                        enumConstants = null;
                                        // Cannot negotiate
                                        break;                                    
                                    }
                                }
                            }
                        } 
                    }
		        }
		        
		        // Text mode needs every value to carry the same "history" entry; e.g. "a" and "a"
		        // give "a", while "a" and no entry give null.
		        if ( enumConstants == null ) {
                    for ( int i=0; i<allValues.Length; ++i ) {
                        GaltaVan.DataSets.Value dsValue = allValues[i];
                        GaltaVan.DataSets.DataSet info = dsValue.getInfo();
                        string historyElem = null;
                        if ( info != null && info.exists("history") )
                            historyElem = info.getString("history");
                            
                        if ( i == 0 ) {
                            historyName = historyElem;
                        } else {
                            // Note: historyName can be null
                            if ( !String.Equals(historyName,historyElem) ) {
                                historyName = null;
                                break;
                            }
                        }
                    }
                }
		    }
		    
            // When neither mode is found, the current mode is left as it is.
            if ( enumConstants != null) {
                setEnumConstants(enumConstants);
            } else {
                if ( historyName != null )
                    setHistoryName(historyName);
            }

            return enumConstants != null || historyName != null;
		}

		bool settingHistory = false;

		void IDisplayStateListener.OnShow() {
		    // When this returns false, the mode already stored in the fields is applied again.
		    if ( !updateHistory() ) {
    		    // negotiation was unsuccessfull; making sure that 
    		    // the right settings are used.
    		    if ( enumConstants != null ) {
    		        setEnumConstants(enumConstants);
    		    } else {
    		        if ( historyName != null ) {
                        setHistoryName(historyName);
                    }
                }
            }
		    // The tracker is attached once per shown period, and OnHide removes it.
		    if ( !isShown ) {		    
				if ( stringHistory != null) {
					ComboBoxHistoryTracker.trackHistory(this, stringHistory);
		        }
            	isShown = true;
			}
            subscriber.Active = true;
            
            convertValueToString();
		}
		void IDisplayStateListener.OnHide() {
		    if ( isShown ) {
				if ( stringHistory != null) {
					ComboBoxHistoryTracker.stopHistoryTracking(this);
		        }
				isShown = false;
			}
            subscriber.Active = false;
		}

		/// <summary>
		/// Read-only is shown by disabling the whole control.
		/// </summary>
		public bool Readonly {
			set {
				this.Enabled = !value;
			}
		}

		#endregion

		#region Protected data

		string m_Value = "";
		/// <summary>
		/// -1 marks no integer value; Value resets it to this.
		/// </summary>
		int m_IntValue = -1;
		bool m_Undefined = true;      

		/// <summary>
		/// Set by the public value setters and by user edits; TransferToDataSet clears it, and the
		/// interface setters clear it so incoming values are not sent back.
		/// </summary>
		bool modified = false;

		#endregion

		#region Value conversions

		bool convertingValue = false; // prevents the changes of value.Text to be propagated through the subscriptions.
		                              // the variable is used to detect if the Value changed comes from the task itself
                                      // or if it was forced by the user

		protected void convertValueToString() {
			lock (this) {
            // Before the handle exists nothing is displayed; OnHandleCreated applies the mode
            // again once it does.
            if ( !IsHandleCreated )
                return;
			convertingValue = true;
			switch (subscriber.getSubscribeError()) {
				case SubscribeError.OK:
					// Picks the first constant equal to m_IntValue; no match clears the selection.
					if ( enumConstants != null) {
						if ( m_Undefined ) {
							SelectIndex( -1);							
						} else {
							int index = -1;
							for ( int i=0; i<enumConstants.Length && index == -1; ++i) {
								if ( enumConstants[i].getConstant() == m_IntValue)
					                index = i;
				            }
				            SelectIndex( index);
						}
					} else {
						if (m_Undefined) {
							SetText( "");
						} else {
							SetText( m_Value);
						}
					}
					break;
				// Placeholder text is shown only at run time; the designer shows an empty box.
				case SubscribeError.Illegal:
					if ( this.DesignMode) {
						SetText( "");
					} else {
						SetText( "<Illegal subscription key>");
					}
					break;
				case SubscribeError.NoCoop:
					if ( this.DesignMode) {
						SetText( "");
					} else {
						SetText("<No DataSet>");					
					}
					break;
				default:
					break;
			}
			convertingValue = false;
			}	// lock
		}
		
		public void TransferToDataSet() {
			// Nothing is sent unless something set modified since the last transfer. Enumerated
			// mode sends an integer and text mode a string, with null for undefined.
			if ( modified ) {
				if ( enumConstants != null) {          
					if (Undefined) 
						subscriber.transferToDataSet((CInteger)null);
					else
						subscriber.transferToDataSet(new CInteger(IntValue));
				} else {
					if (Undefined)  {
							subscriber.transferToDataSet((string)null);						
					} else {
							subscriber.transferToDataSet(Value);
					}		
				}
				modified = false;
			}
		}		
		
		
		/// <summary>
		/// Enumerated mode truncates, e.g. 2.7 becomes 2; text mode formats with the current
		/// culture.
		/// </summary>
		void GaltaVan.LabAssistant.UI.IFloatValueSettable.setValue(double value) {			
			if (enumConstants != null) {
				IntValue = (int)value;
			} else {
				Value = value.ToString();
			}
			modified = false;
		}
		void GaltaVan.LabAssistant.UI.IIntegerValueSettable.setValue(int value) {
			if (enumConstants != null) {
				IntValue = value;
			} else {
				Value = value.ToString();
			}
			modified = false;
		}
		void IStringValueSettable.setValue(String value) {
			if (enumConstants != null) {
				// Enumerated mode parses the text as an integer, and Int32.Parse throws
				// FormatException on text such as "abc".
				IntValue = Int32.Parse(value);
			} else {
				Value = value;
			}
			modified = false;
		}
		

		protected void doEnter() {
		}
		
		/// <summary>
		/// Runs from both OnLostFocus and OnValidated; the second call finds modified cleared and
		/// sends nothing.
		/// </summary>
		protected void doLeave() {
			if (m_valueTransfer == ValueTransfer.OnLeaveOrReturn ) {
				TransferToDataSet();
			}
		}
		#endregion


		#region Coop stuff
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public GaltaVan.DataSets.IMultiValueProvider MultiValueProvider {
			get {
				return subscriber.MultiValueProvider;
			}
			set {
				subscriber.MultiValueProvider = value;
			}
		}

		[Category("Data")]
		[DefaultValue(true)]
		public bool Undefined {
			get { return m_Undefined; }
			set {
				// The display is refreshed before modified is set, so the refresh does not see the
				// change as a user edit.
				m_Undefined = value;
				convertValueToString();
				modified = true;
			}
		}

		void IPrimitiveValueSettable.setUndefined(bool value) {
			Undefined = value;
			modified = false;
		}

		[DefaultValue("")]
		[Category("Data")]
		public string Value {
			get { return m_Value; }
			set {
				// Any non-null string, including "", counts as defined, and only null makes the
				// value undefined.
				if ( value != null ) {
					m_Value = value;
					m_Undefined = false;
				} else {
					m_Undefined = true;
					m_Value = "";
				}
				m_IntValue = -1;
				convertValueToString();
				modified = true;
			}
		}

		public int IntValue {
			get { return m_IntValue; }
			set {
				m_Undefined = false;
				m_IntValue = value;
				// Keeps the text form in step, e.g. 5 gives "5".
				m_Value = value.ToString();
				convertValueToString();
				modified = true;
			}
		}

		/// <summary>
		/// These remember the last shown text and index so RestoreLastState can undo an edit; each
		/// flag says whether its value still matches the control.
		/// </summary>
		bool knowLastIndex = false;
		int lastIndex = -1;
		bool knowLastText = false;
		string lastText = null;
	   
        /// <summary>
        /// Setting SelectedIndex and Text raises the change handlers, which overwrite the
        /// remembered fields, so they are copied first and restored afterwards.
        /// </summary>
        void RestoreLastState() {
			bool oldConvertingValue = convertingValue;
			convertingValue = true;
            string oldLastText = lastText;
            bool oldKnowLastText = knowLastText;
            int oldLastIndex = lastIndex;
            bool oldKnowLastIndex = knowLastIndex;
            if ( oldKnowLastIndex )
                this.SelectedIndex = oldLastIndex;
            if ( oldKnowLastText )
                this.Text = oldLastText;
            lastText = oldLastText;
            knowLastText = oldKnowLastText;
            lastIndex = oldLastIndex;
            knowLastIndex = oldKnowLastIndex;
			convertingValue = oldConvertingValue;            
        }

        /// <summary>
        /// A new text makes the remembered index unknown.
        /// </summary>
        void SetText(string text) {
			bool oldConvertingValue = convertingValue;
			convertingValue = true;
			this.Text = text;
            lastText=text;
            knowLastText = true;
            knowLastIndex = false;
			convertingValue = oldConvertingValue;    		
        }
        
        void SelectIndex( int index) {
			bool oldConvertingValue = convertingValue;
			convertingValue = true;
			this.SelectedIndex = index;
			lastIndex = index;
			knowLastIndex = true;
			// A selection that changed the text makes the remembered text stale.
			if (knowLastText && !Text.Equals(lastText)) {
			    knowLastText = false;
			}
			convertingValue = oldConvertingValue;
        }
	
		protected override void OnTextChanged(EventArgs e) {
		    // Saves the typed text and caret, shows the previous state and asks the handler. On
		    // true, the edit and selection are put back and handled below; on false, it returns
		    // without calling base, so TextChanged listeners are not raised.
		    if ( !convertingValue && checkoutHandler != null ) {
				string text = Text;
				int start = this.SelectionStart;
				int length = this.SelectionLength;
	            RestoreLastState();
	            bool stopFetch  = checkoutHandler(this, EventArgs.Empty);
				Focus();	
				if ( stopFetch ) {
					checkoutHandler = null;
					SetText( text);
					SelectionStart = start;
					SelectionLength = length;
				} else {
					modified = false;
					return;
				}
		    }
			if ( !convertingValue) {
			    if ( subscriber.getSubscribeError() != SubscribeError.OK) {			    
		            convertValueToString();
		        } else {
					if ( Focused) { // Only propagate if we focused when we changed
						if ( enumConstants != null) {
							int index = SelectedIndex;
							if ( index < 0 || index >= enumConstants.Length) {
								m_Undefined = true;
								m_Value = "";
								m_IntValue = -1;
							} else {							
								m_Undefined = false;
								m_IntValue = enumConstants[index].getConstant();
								m_Value = Items[index].ToString();
							}
						} else {
							m_Value = Text;
							if ( m_Value == null)
								m_Value = (string)SelectedItem;
							if ( m_Value == null)
								m_Value = "";
							// In text mode an empty box means undefined, so clearing it sends null
							// on transfer.
							if ( m_Value.Length == 0)  {
								m_Undefined = true;
							} else {
							    m_Undefined = false;
							}
						}
						modified = true;
						if (ValueTransfer == ValueTransfer.OnChange) {
							TransferToDataSet();
						}
					}
				}
			}
            // The current text is recorded even for changes that were ignored.
            lastText=Text;
            knowLastText = true;
            knowLastIndex = false;
			base.OnTextChanged(e);
		}

		protected override void OnSelectedIndexChanged(EventArgs _event) {
		    string currentText = Text;
		    // While a checkout handler is set, a selection that altered the text is undone here
		    // without asking the handler.
		    if ( checkoutHandler != null && !String.Equals(currentText, lastText)) {
		        RestoreLastState();
		        return;
		    }
			if ( !convertingValue) {
			    if ( subscriber.getSubscribeError() != SubscribeError.OK) {			    
		            convertValueToString();
		        } else {
					if ( Focused) // Only propagate if we focused when we changed
						if ( enumConstants != null) {
							int index = SelectedIndex;
							if ( index < 0 || index >= enumConstants.Length) {
								m_Undefined = true;
								m_Value = "";
								m_IntValue = -1;
							} else {							
								m_Undefined = false;
								m_IntValue = enumConstants[index].getConstant();
								m_Value = Items[index].ToString();
							}
							modified = true;
							if (ValueTransfer == ValueTransfer.OnChange) {
								TransferToDataSet();
							}
						}
				}
			}
			lastIndex = SelectedIndex;
			knowLastIndex = true;
			if (knowLastText && !Text.Equals(lastText)) {
			    knowLastText = false;
			}
			base.OnSelectedIndexChanged(_event);
		}
		
		protected override void OnGotFocus(System.EventArgs e) {
			doEnter();
		}
		
		/// <summary>
		/// Leaving the control can trigger a transfer when ValueTransfer is OnLeaveOrReturn.
		/// </summary>
		protected override void OnLostFocus(System.EventArgs e) {
			doLeave();
		}
		
		protected override void OnValidated(System.EventArgs e) {
			doLeave();
			base.OnValidated(e);
		}
		
		/// <summary> Called when the control is created. </summary>
		protected override void OnHandleCreated(EventArgs e) {
			base.OnHandleCreated(e);
	        // Applies the stored mode again on the new handle so its items, style, selection and
	        // tracking are set up.
	        if ( enumConstants != null) {
	            setEnumConstants(enumConstants);
	        } else {
	            if ( historyName != null)
	                setHistoryName(historyName);
	        }
		}
		
		#endregion		
	}
}
