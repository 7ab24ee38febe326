/*
 * Provides a date picker bound to a data set entry through a ControlSubscriber. Values come in
 * through IFloatValueSettable and IPrimitiveValueSettable, which clear Modified. User edits are
 * written back as a CDouble, or null when undefined, as ValueTransfer selects: on every change, or
 * on losing focus or validation. Show and hide notifications switch the subscriber on and off.
 * While it is off, reading Value, Undefined or ValueEx first asks it to update values. MaxTimeBase
 * and Precision rebuild the display format.
 */
using System;
using System.ComponentModel;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI {
	public class SubscriberDateTimePicker : FormattedDateTimePicker,ISubscriberControl,IDisplayStateListener,IFloatValueSettable,IPrimitiveValueSettable,IReadonlySettable {
		public SubscriberDateTimePicker() :base() {
			// Created first, because nearly every member goes through the subscriber.
			subscriber = new ControlSubscriber(this);
		}
		[Category("Behavior")]
		[DefaultValue(false)]
		public bool Subscribe {
			get {
				return subscriber.Subscribe;
			}
			set {
				subscriber.Subscribe = value;
			}
		}
		[
		Category("Behavior"),
		DefaultValue(ValueTransfer.None)]
		public ValueTransfer ValueTransfer {
			get {
				return m_valueTransfer;
			}
			set {
				m_valueTransfer = value;
			}
		}
		public bool ReadOnlyDefault {
			get {
				return subscriber.ReadonlyDefault;
			}
			set {
				subscriber.ReadonlyDefault = value;
			}
		}
		/// <summary>
		/// Write-only, and passed straight to the base ReadOnly.
		/// </summary>
		public bool Readonly {
			set {
				base.ReadOnly = value;
			}
		}
		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler = checkoutHandler;
		}
		/// <summary>
		/// Turns the subscriber's Active flag off and back on through the same path as a hide and
		/// then a show. Does nothing while it is inactive.
		/// </summary>
		public void FetchValues() {
			if(subscriber.Active) {
				((IDisplayStateListener)this).OnHide();
				((IDisplayStateListener)this).OnShow();
			}
		}
		[
		DefaultValue(""),
		Category("Data")]
		public string DataSetKey {
			get {
				return subscriber.DataSetKey;
			}
			set {
				subscriber.DataSetKey = value;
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
		}
		public void SetDataSetValues(Value[] value) {
			subscriber.SetDataSetValues(value);
		}
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IMultiValueProvider MultiValueProvider {
			get {
				return subscriber.MultiValueProvider;
			}
			set {
				subscriber.MultiValueProvider = value;
			}
		}
		/// <summary>
		/// Clearing Modified keeps a value pushed in from the data set from being written straight
		/// back by TransferToDataSet.
		/// </summary>
		void IFloatValueSettable.setValue(double value) {
			base.setDoubleValue(value);
			base.Modified = false;
		}
		/// <summary>
		/// Writes only when the user changed something. An undefined picker sends a null CDouble,
		/// any other state sends the value as a double. Clearing Modified afterwards makes a repeat
		/// call do nothing.
		/// </summary>
		public void TransferToDataSet() {
			if(base.Modified) {
				if(base.getUndefined()) {
					subscriber.transferToDataSet((CDouble)null);
				} else {
					subscriber.transferToDataSet(new CDouble(base.getDoubleValue()));
				}
				base.Modified = false;
			}
		}
		void IDisplayStateListener.OnShow() {
			if(subscriber != null) {
				subscriber.Active = true;
			}
		}
		void IDisplayStateListener.OnHide() { 
			if(subscriber != null) {
				subscriber.Active = false;
			}
		}
		#region Overridden Members
		protected override void OnValueChanged(EventArgs e) {
			// While the subscription is in error, the method returns early, so neither the
			// transfer nor the base ValueChanged event happens.
			if(subscriber.getSubscribeError() != SubscribeError.None) {
				return;
			}
			if(m_valueTransfer == ValueTransfer.Immediate) {
				TransferToDataSet();
			}
			base.OnValueChanged(e);
		}
		/// <summary>
		/// Both OnLostFocus and OnValidated call this, and the second call finds Modified already
		/// cleared and writes nothing.
		/// </summary>
		protected void doLeave() {
			if(m_valueTransfer == ValueTransfer.OnLeaveOrReturn) {
				TransferToDataSet();
			}
		}
		protected override void OnHandleCreated(EventArgs e) {
			base.OnHandleCreated (e);
		}
		protected override void OnHandleDestroyed(EventArgs e) {
			base.OnHandleDestroyed (e);
		}
		/// <summary>
		/// The subscriber is deactivated before it is disposed and released.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing) {
				subscriber.Active = false;
				subscriber.Dispose();
				subscriber = null;
			}
			base.Dispose(disposing);
		}
		protected override void OnLostFocus(EventArgs e) {
			doLeave();
			base.OnLostFocus (e);
		}
		protected override void OnValidated(EventArgs e) {
			doLeave();
			base.OnValidated (e);
		}
		#endregion

		#region New Overrides
		/// <summary>
		/// Hides the base Value, so the update-on-read only happens through a reference of this
		/// type.
		/// </summary>
		public new DateTime Value {
			get {
				if(!subscriber.Active) {
					subscriber.UpdateValues();
				}
				return base.Value;
			}
			set {
				base.Value = value;
			}
		}
		public override bool Undefined {
			get {
				if(!subscriber.Active) {
					subscriber.UpdateValues();
				}
				return base.Undefined;
			}
			set {
				base.Undefined = value;
			}
		}
		/// <summary>
		/// A null result maps to Undefined. Setting null marks the picker undefined, and any other
		/// value is stored as the date.
		/// </summary>
		public DateTime? ValueEx {
			get {
				if(!subscriber.Active) {
					subscriber.UpdateValues();
				}
				if(Undefined) {
					return null;
				} else {
					return base.Value;
				}
			}
			set {
				if(value != null) {
					base.Value = value.Value;
				} else {
					base.Undefined = true;
				}
			}
		}
		void IPrimitiveValueSettable.setUndefined(bool a) {
			base.setUndefined(a);
		}
		#endregion

		private ControlSubscriber subscriber;
		private AcceptEventHandler checkoutHandler;
		private ValueTransfer m_valueTransfer = ValueTransfer.None;

		/// <summary>The largest and the finest unit of time shown (the values' "maxTimeBase" and "precision").</summary>
		public TimeBase MaxTimeBase {
			get { return maxTimeBase; }
			set { maxTimeBase = value; showTimeBases(); }
		}

		public TimeBase Precision {
			get { return precision; }
			set { precision = value; showTimeBases(); }
		}

		/// <summary>
		/// Builds a date-and-time format in the current culture from the two time bases. Format
		/// must be Custom for CustomFormat to be used. Each setter rebuilds it right away.
		/// </summary>
		private void showTimeBases() {
			base.CustomFormat = TimeConvert.GetTimeFormatString(new TimeFormat(DateTimeFormat.DateAndTime, maxTimeBase, precision), System.Globalization.CultureInfo.CurrentCulture);
			base.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
		}

		/// <summary>
		/// Both start at None until a setter changes them.
		/// </summary>
		private TimeBase maxTimeBase = TimeBase.None;
		private TimeBase precision = TimeBase.None;
	}
}
