/*
 * Shows an integer value as a group of TaggedRadioButtons: the button whose int Tag equals Value
 * is checked. A ControlSubscriber ties the group to a dataset key. User clicks reach
 * checkedChanged through handlers that ControlCollection attaches to each added RadioButton; there
 * the group sets Value, marks it modified and may write it back according to ValueTransfer. Values
 * pushed in through the Settable interfaces clear modified, so they are not written back. The
 * updatingValue flag keeps updateValue's own check changes from being handled as clicks.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// A SubscriberGroup is a container control which owns a RadioButton group
	/// and can subscribe and publish values by tagging its RadioButtons.
	/// </summary>
	public class SubscriberGroup : GroupBox, ISubscriberControl, IDisplayStateListener, IIntegerValueSettable, IFloatValueSettable, IBooleanValueSettable, IPrimitiveValueSettable, IReadonlySettable {
		/// <summary>
		/// Raised by updateValue when any button's state changed, and by checkedChanged after a
		/// user checks a button.
		/// </summary>
		[Description("A Radiobutton in this group has changed its check state")]
		[Category("Action")]
		public event EventHandler CheckedChanged;
			
		private ControlSubscriber subscriber;

		#region values
		private ValueTransfer m_valueTransfer = UI.ValueTransfer.None;
		private bool m_readonly = false;
		private bool m_undefined = false;
		private int m_value = 0;
		/// <summary>
		/// Set by the Value and Undefined setters and by user clicks; cleared by the interface
		/// setters and after a transfer. TransferToDataSet writes only while it is true.
		/// </summary>
		private bool modified = false;
		#endregion
		#region state control
		/// <summary>
		/// True while updateValue sets button states, so the CheckedChanged callbacks this triggers
		/// are ignored by checkedChanged.
		/// </summary>
		private bool updatingValue = false;

		private AcceptEventHandler checkoutHandler = null;
		#endregion
		#region constructor
		public SubscriberGroup() {
			this.subscriber = new ControlSubscriber(this);
			
			m_undefined = true;
		}

		#endregion
		#region event firing
		#region CheckedChanged

		protected virtual void OnCheckedChanged(EventArgs _event) {
			if (CheckedChanged != null)
				CheckedChanged(this, _event);
		}

		#endregion
		#endregion
		#region value updating
		
		/// <summary>
		/// A button is checked only when there is no subscribe error, the value is defined and its
		/// Tag equals m_value. Example: m_value 2 with tags 1, 2, 3 checks only the middle one, and
		/// an undefined value unchecks all. CheckedChanged fires at most once, after the loop.
		/// </summary>
		protected void updateValue() {
			bool haveError = !(subscriber.getSubscribeError() == SubscribeError.OK);
			updatingValue = true;
			
			bool checkedChangedFired = false;

			for(int i=0; i<this.Controls.Count; i++) {
				Control ctrl = Controls[i];
				if(ctrl is TaggedRadioButton) {
					TaggedRadioButton button = (TaggedRadioButton) ctrl;
					// A non-int Tag counts as 0, so that button matches a Value of 0.
					int buttonValue = button.Tag is int ? (int) button.Tag : 0;
					bool beforeCheck = button.Checked;
							
					if(haveError || m_undefined || m_value!=buttonValue)
						button.Checked = false;
					else
						button.Checked = true;

					if (button.Checked != beforeCheck)
						checkedChangedFired = true;
				}
			}

			updatingValue = false;

			if (checkedChangedFired) 
				OnCheckedChanged(EventArgs.Empty);
		}
		#endregion
		#region value transfering
		#region subscribing
		[
		Category("Behavior"),
		DefaultValue(false)
		]
		public bool Subscribe {
			get { return subscriber.Subscribe; }
			set { subscriber.Subscribe = value; }
		}

		[
		Category("Behavior"),
		DefaultValue(ValueTransfer.None)
		]
		public ValueTransfer ValueTransfer {
			get { return m_valueTransfer; }
			set { this.m_valueTransfer = value; }
		}

		public bool ReadOnlyDefault {
			get { return subscriber.ReadonlyDefault; }
			set { subscriber.ReadonlyDefault = value; }
		}

		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler	= checkoutHandler;
		}

		/// <summary>
		/// Cycles the subscriber's Active flag off and on, only when it is already active.
		/// </summary>
		public void FetchValues() {
			if(subscriber.Active) {
				((IDisplayStateListener) this).OnHide(); 
				((IDisplayStateListener) this).OnShow();
			}
		}

		#endregion
		#region publishing
		[
		Category("Data"),
		DefaultValue("")
		]
		public string DataSetKey {
			get { return subscriber.DataSetKey; }
			set { subscriber.DataSetKey = value; }
		}

		public GaltaVan.DataSets.Value GetDataSetValue(bool useKey) {
			return subscriber.GetDataSetValue(useKey);
		}

		public GaltaVan.DataSets.Value[] GetDataSetValues(bool useKey) {
			return subscriber.GetDataSetValues(useKey);
		}

		public void SetDataSetValue(GaltaVan.DataSets.Value value) {
			subscriber.SetDataSetValue(value);
		}

		public void SetDataSetValues(GaltaVan.DataSets.Value[] value) {
			subscriber.SetDataSetValues(value);
		}
		#endregion
		#endregion
		#region IInputWidget Members

		[
		Category("Data"),
		DefaultValue(true)
		]
		public bool Undefined {
			// While the subscriber is inactive, asks it to update values before returning the
			// cached flag; Value does the same.
			get {
				if(!subscriber.Active)
					subscriber.UpdateValues();

				return m_undefined;
			}
			set {
				m_undefined = value;
				this.updateValue();
				modified = true;
			}
		}
		
		[
		Category("Data"),
		DefaultValue(0d)
		]
		public int Value {
			get {
				if(!subscriber.Active)
					subscriber.UpdateValues();

				return m_value;
			}
			set {
				m_value = value; //should not be necessary, but paranoia is strong today
				// Any assigned value makes the group defined.
				m_undefined = false;
				this.updateValue();
				modified = true;
			}

		}

		/// <summary>
		/// Clears modified afterwards so values coming from the dataset are not sent back by the
		/// next TransferToDataSet.
		/// </summary>
		void IPrimitiveValueSettable.setUndefined(bool value) {
			Undefined = value;
			this.modified = false;
		}

		[
		Category("Behavior"),
		DefaultValue(false)
		]
		public bool Readonly { 
			get { return m_readonly; } 
			set { this.m_readonly = value; }
		}

		[
		Browsable(false), 
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public IMultiValueProvider MultiValueProvider {
			get { return subscriber.MultiValueProvider; }
			set { subscriber.MultiValueProvider = value; }
		}

		void IIntegerValueSettable.setValue(int value) {
			this.Value = value;
			this.modified = false;
		}

		void IBooleanValueSettable.setValue(bool value) {
			// Maps true and false onto the buttons tagged 1 and 0.
			this.Value = (value) ? 1 : 0;
			this.modified = false;
		}

		void IFloatValueSettable.setValue(double value) {
			// The cast truncates toward zero: 2.7 selects tag 2, and -1.5 selects tag -1.
			this.Value = (int) value;
			this.modified = false;
		}

		#endregion
		#region change transfering
		/// <summary>
		/// An undefined group is written as a null CInteger, otherwise as the current value.
		/// Without a pending change nothing is written.
		/// </summary>
		public void TransferToDataSet() {
			if(modified) {
				if( Undefined )
					subscriber.transferToDataSet((CInteger) null );
				else
					subscriber.transferToDataSet(new CInteger(Value));
				
				modified = false;
			}
		}
		#endregion


		#region userclick handling
		/// <summary>
		/// Ignored during updateValue, in read-only mode, and for buttons without an int Tag. On a
		/// subscribe error the group becomes undefined, which unchecks every button. Otherwise only
		/// the event of the button that became checked sets Value, and the transfer happens at once
		/// for OnChange and OnLeaveOrReturn.
		/// </summary>
		protected void checkedChanged(RadioButton button) {
			if(updatingValue) return;

			if(!m_readonly) {
				if(!(button.Tag is int)) return;
				
				if(subscriber.getSubscribeError() != SubscribeError.OK )
					Undefined = true;
				else {
					modified = true;
					if(button.Checked) {
						this.Value = (int) button.Tag;
						if(m_valueTransfer == ValueTransfer.OnChange || m_valueTransfer == ValueTransfer.OnLeaveOrReturn)
							TransferToDataSet();
					
						OnCheckedChanged(EventArgs.Empty);
					}
				}
			}
		}

		public void button_checkedChanged(object sender, EventArgs e) {
			checkedChanged((RadioButton) sender);
		}
		#endregion
		#region IDisplayStateListener Members

		void IDisplayStateListener.OnShow() {
			subscriber.Active = true;
		}

		void IDisplayStateListener.OnHide() {
			subscriber.Active = false;
		}

		#endregion

		#region ControlCollection

		/// <summary>
		/// Installed through CreateControlsInstance. It wires every added RadioButton, tagged or
		/// not, to button_checkedChanged and unwires it on removal, so buttons need no manual event
		/// hookup.
		/// </summary>
		public class ControlCollection : Control.ControlCollection {
			SubscriberGroup owner;

			internal ControlCollection(SubscriberGroup owner) : base(owner) {
				this.owner = owner;
			}

			public override void Add(Control ctrl) {
				base.Add (ctrl);
				
				if(ctrl is RadioButton) {
					RadioButton rbn = (RadioButton) ctrl;
					rbn.CheckedChanged += new EventHandler(owner.button_checkedChanged);
				}
			}

			public override void Remove(Control ctrl) {
				base.Remove (ctrl);

				if(ctrl is RadioButton) {
					RadioButton rbn = (RadioButton) ctrl;
					rbn.CheckedChanged -= new EventHandler(owner.button_checkedChanged);
				}
			}
		}

		#endregion

		#region Destructors

		protected override Control.ControlCollection CreateControlsInstance() {
			return new ControlCollection(this);
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing ) {
				// Deactivates the subscriber before the control is disposed.
				subscriber.Active = false;
			}
			base.Dispose( disposing );
		}
		#endregion


	}

} 
