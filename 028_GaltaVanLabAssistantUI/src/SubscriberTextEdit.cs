/*
 * A text box bound to a data-set value through a ControlSubscriber, keeping the value as a string
 * together with an undefined flag and a modified flag. convertValueToString writes that state into
 * Text while convertingValue is raised, which lets OnTextChanged tell code-driven changes from
 * typing. When the subscription reports an illegal key or no data set, it writes an error
 * placeholder instead. Typing while focused updates the value and marks it modified, and
 * TransferToDataSet sends modified values on each change, on focus loss or validation, or on
 * Return, as ValueTransfer and WantReturn decide. An optional checkout handler is asked before a
 * typed change is accepted.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.UI {
	[ToolboxBitmap(typeof(TextBox))]
		public class SubscriberTextEdit : TextBox, ISubscriberControl, IDisplayStateListener, IReadonlySettable, IIntegerValueSettable, IFloatValueSettable, IStringValueSettable, IPrimitiveValueSettable {
		public SubscriberTextEdit() {
			subscriber = new ControlSubscriber(this);
		}

		#region Public Properties
		[Category("Behavior"), DefaultValue(false)]
			public bool Subscribe {
			get { return subscriber.Subscribe; }
			set { subscriber.Subscribe = value; }
		}

		[Category("Behavior"), DefaultValue(GaltaVan.LabAssistant.UI.ValueTransfer.None)]
			public GaltaVan.LabAssistant.UI.ValueTransfer ValueTransfer {
			get { return m_valueTransfer; }
			set { m_valueTransfer = value; }
		}

		public void FetchValues() {
			// Force the updating of the displayed values by fake hide/show
			if(this.subscriber.Active) {
				((IDisplayStateListener)this).OnHide();
				((IDisplayStateListener)this).OnShow();
			}
		}

		[Category("Behavior"), DefaultValue(false)]
			public bool WantReturn {
			get { return m_wantReturn; }
			set { m_wantReturn = value; }
		}

		[Category("Data"), DefaultValue("")]
			public string DataSetKey {
			get { return subscriber.DataSetKey; }
			set { 
				// Changing the key may change the subscribe error, so the displayed text is
				// refreshed.
				subscriber.DataSetKey = value;
				convertValueToString();
			}
		}

		public Value GetDataSetValue(bool useKey) {
			return subscriber.GetDataSetValue(useKey);
		}

		public Value[] GetDataSetValues(bool useKey) {
			return subscriber.GetDataSetValues(useKey);
		}

		public void SetDataSetValue(Value value) {
			subscriber.SetDataSetValue(value);
			convertValueToString();
		}

		public void SetDataSetValues(Value[] value) {
			subscriber.SetDataSetValues(value);
			convertValueToString();
		}

		[DefaultValue(false)]
			public bool ReadOnlyDefault {
			get { return subscriber.ReadonlyDefault; }
			set { subscriber.ReadonlyDefault = value; }
		}

		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler = checkoutHandler;
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public IMultiValueProvider MultiValueProvider {
			get { return subscriber.MultiValueProvider; }
			set { subscriber.MultiValueProvider = value; }
		}

		[Category("Data"), DefaultValue(true)]
			public bool Undefined {
			get { return m_Undefined; }
			// Marks the control modified, so the next TransferToDataSet sends the new state.
			set {
				m_Undefined = value;
				convertValueToString();
				modified = true;
			}
		}

		[Category("Data"), DefaultValue("")]
			public string Value {
			get { return m_Value; }
			// Null means undefined and is stored as an empty string; any other string, even an
			// empty one, counts as defined.
			set {
				if(value != null) {
					m_Value = value;
					m_Undefined = false;
				} else {
					m_Undefined = true;
					m_Value = "";
				}
				convertValueToString();
				modified = true;
			}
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

		#region IReadonlySettable Members

		public bool Readonly {
			set {
				this.ReadOnly = value;
			}
		}

		#endregion

		/// <summary>
		/// Text is set with convertingValue raised so OnTextChanged treats it as programmatic. In
		/// design mode the error states show an empty box, and a subscribe error not listed here
		/// leaves Text as it was.
		/// </summary>
		protected void convertValueToString() {
			convertingValue = true;
			switch(subscriber.getSubscribeError()) {
				case SubscribeError.NoError:
					if (m_Undefined) {
						this.Text = "";
					} else {
						this.Text = m_Value;
					}
					break;
				case SubscribeError.IllegalKey:
					if (DesignMode) {
						this.Text = "";
					} else {
						this.Text = "<Illegal subscription key>";
					}
					break;
				case SubscribeError.NoDataSet:
					if (DesignMode) {
						this.Text = "";
					} else {
						this.Text = "<No DataSet>";
					}
					break;
			}

			convertingValue = false;
		}

		/// <summary>
		/// Sends nothing unless the value was modified since the last transfer, so focus loss
		/// followed by validation sends it only once; an undefined value goes out as a null string.
		/// </summary>
		public void TransferToDataSet() {
			if (modified) {
				if(m_Undefined) {
					subscriber.transferToDataSet((string)null);
				} else {
					subscriber.transferToDataSet(Value);
				}
				modified = false;
			}
		}

		/// <summary>
		/// Clearing modified after loading means a value set from outside is not sent back by the
		/// next transfer.
		/// </summary>
		void IFloatValueSettable.setValue(double value) {
			this.Value = value.ToString();
			modified = false;
		}

		void IIntegerValueSettable.setValue(int value) {
			this.Value = value.ToString();
			modified = false;
		}

		void IStringValueSettable.setValue(string value) {
			this.Value = value;
			modified = false;
		}

		#region IPrimitiveValueSettable Members

		void IPrimitiveValueSettable.setUndefined(bool value) {
			this.Undefined = value;
			modified = false;
		}

		#endregion

		protected void doEnter() {
		}

		/// <summary>
		/// Other transfer modes do nothing when focus leaves.
		/// </summary>
		protected void doLeave() {
			if(m_valueTransfer == GaltaVan.LabAssistant.UI.ValueTransfer.OnLeaveOrReturn) {
				TransferToDataSet();
			}
		}

		/// <summary>
		/// Saves and restores convertingValue so this also works when called while a conversion is
		/// already in progress.
		/// </summary>
		private void SetText(string text) {
			bool oldConvertingValue = convertingValue;
			convertingValue = true;
			this.Text = text;
			convertingValue = oldConvertingValue;
		}

		/// <summary>
		/// Programmatic changes only update lastText, the text to revert to, and skip raising
		/// TextChanged.
		/// </summary>
		protected override void OnTextChanged(EventArgs _event) {
			if(convertingValue) { // Ignore changes to the text box text when True.
				// but keep track of the last value
				lastText = this.Text;
				return;
			}
			// With a checkout handler, the box first reverts to lastText while the handler runs.
			// If the handler returns true, it is dropped and the typed text and selection are
			// restored and processed below. Otherwise the edit stays reverted, modified is cleared
			// and TextChanged is not raised.
			if (checkoutHandler !=  null) {
				// Save new text in case the checkout failed
				string saveText = this.Text;
				int saveSelStart = this.SelectionStart;
				int saveSelLength = this.SelectionLength;
				// Reset to the original value
				this.SetText(this.lastText);
				bool cancelled = checkoutHandler(this, EventArgs.Empty);
				// Hack: setting wait cursor steals focus so return it.
				this.Focus();
				if (cancelled) {
					checkoutHandler = null;
					this.SetText(saveText);
					// Set the selection to old place since restoring the previous
					// text changes it.
					this.SelectionStart = saveSelStart;
					this.SelectionLength = saveSelLength;
				} else {
					modified = false;
					return;
				}
			}
			lastText = this.Text;
			// With a subscribe error the box goes back to showing the error text instead of what
			// was typed.
			if(subscriber.getSubscribeError() != SubscribeError.NoError) {
				convertValueToString();
			} else { // Both key and DataSet have been specified
				// Only typing while focused changes the value; clearing the box, for example,
				// makes the value undefined, and in OnChange mode it is sent at once.
				if (this.Focused) { // Only update DataSet when the component has the focus
					modified = true;
					m_Value = this.Text;
					if (m_Value == null) {
						m_Value = "";
					}
					if (m_Value.Length == 0) {
						m_Undefined = true;
					} else { 
						m_Undefined = false;
					}

					if(m_valueTransfer == GaltaVan.LabAssistant.UI.ValueTransfer.OnChange && modified) {
						TransferToDataSet();
					}
				}
			}
			base.OnTextChanged(_event);
		}

		protected override void OnGotFocus(EventArgs e) {
			doEnter();
		}

		protected override void OnLostFocus(EventArgs e) {
			doLeave();
		}

		protected override void OnValidated(EventArgs e) {
			base.OnValidated(e);
			doLeave();
		}

		/// <summary>
		/// When WantReturn is set and an unhandled Return key is pressed, doLeave and doEnter
		/// are called and the key press is marked as handled.
		/// </summary>
		protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e) {
			base.OnKeyPress(e);
			// Under OnLeaveOrReturn this sends the value without leaving the box.
			if (!e.Handled && e.KeyChar == '\r' && m_wantReturn == true) {
				doLeave();
				doEnter();
				e.Handled = true;
			}
		}

		protected override void Dispose(
			bool disposing)
		{
			base.Dispose(disposing);
		}

		private ControlSubscriber subscriber;
		private bool m_wantReturn = false;

		// STATE INFORMATION
		private bool modified = false;

		private string m_Value;
		/// <summary>
		/// Starts undefined, so a new box shows empty text until a value is set.
		/// </summary>
		private bool m_Undefined = true;
		private GaltaVan.LabAssistant.UI.ValueTransfer m_valueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.None;
		private bool convertingValue = false;
		private AcceptEventHandler checkoutHandler;
		private string lastText;
	}

}
