using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Number edit bound through ControlSubscriber to data set values: shows their common value
	/// in its format (with SI prefix and unit), the values' unit unless told otherwise, and writes
	/// what the user types back as ValueTransfer says. The shown number is the value divided by
	/// Multiplier; an empty text stands for undefined.
	/// </summary>
	[ToolboxBitmap(typeof(TextBox))]
	public class SubscriberEdit : FormattedEdit, ISubscriberControl, IDisplayStateListener, IFloatValueSettable, IIntegerValueSettable, IPrimitiveValueSettable, IReadonlySettable {
		private readonly ControlSubscriber subscriber;
		private ValueTransfer valueTransfer = ValueTransfer.None;
		private AcceptEventHandler checkoutHandler;
		private bool extractValueUnit = true;
		private double multiplier = 1;
		private int maxPrecision = 310;
		private bool settingValue;
		private bool modified;
		private DoubleEx lastValue = DoubleEx.Undefined;

		public SubscriberEdit() {
			subscriber = new ControlSubscriber(this);
		}

		#region Properties
		[Category("Behavior"), DefaultValue(false)]
		public bool Subscribe {
			get { return subscriber.Subscribe; }
			set { subscriber.Subscribe = value; }
		}

		[Category("Behavior"), DefaultValue(ValueTransfer.None)]
		public ValueTransfer ValueTransfer {
			get { return valueTransfer; }
			set { valueTransfer = value; }
		}

		[Category("Data"), DefaultValue("")]
		public string DataSetKey {
			get { return subscriber.DataSetKey; }
			set {
				subscriber.DataSetKey = value;
				updateValueUnit();
			}
		}

		[DefaultValue(false)]
		public bool ReadOnlyDefault {
			get { return subscriber.ReadonlyDefault; }
			set { subscriber.ReadonlyDefault = value; }
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IMultiValueProvider MultiValueProvider {
			get { return subscriber.MultiValueProvider; }
			set {
				subscriber.MultiValueProvider = value;
				updateValueUnit();
			}
		}

		/// <summary>Whether the values' own unit is shown (as ValueUnit).</summary>
		[Category("Behavior"), DefaultValue(true)]
		public bool ExtractValueUnit {
			get { return extractValueUnit; }
			set {
				extractValueUnit = value;
				updateValueUnit();
			}
		}

		/// <summary>The data set value is this many times the shown number.</summary>
		[DefaultValue(1.0)]
		public double Multiplier {
			get { return multiplier; }
			set { multiplier = value; }
		}

		/// <summary>The most significant digits a shown number gets (0 to 310).</summary>
		[DefaultValue(310)]
		public int MaxPrecision {
			get { return maxPrecision; }
			set {
				if (value < 0 || value > 310) {
					throw new ArgumentException("MaxPrecision must be between 0 and 310");
				}
				maxPrecision = value;
			}
		}

		/// <summary>The width of the text box itself.</summary>
		[Browsable(false)]
		public int EditWidth {
			get { return edit.Width; }
		}

		public Size getEditSize() {
			return Size;
		}

		public void setEditSize(int width, int height) {
			Size = new Size(width, height);
		}
		#endregion

		#region Values
		public Value GetDataSetValue(bool useKey) {
			return subscriber.GetDataSetValue(useKey);
		}

		public Value[] GetDataSetValues(bool useKey) {
			return subscriber.GetDataSetValues(useKey);
		}

		public void SetDataSetValue(Value value) {
			subscriber.SetDataSetValue(value);
			updateValueUnit();
		}

		public void SetDataSetValues(Value[] values) {
			subscriber.SetDataSetValues(values);
			updateValueUnit();
		}

		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler = checkoutHandler;
		}

		public void FetchValues() {
			subscriber.FetchValues();
		}

		/// <summary>Writes the typed value to the data set values, when the user has changed it.</summary>
		public void TransferToDataSet() {
			if (!modified) {
				return;
			}
			modified = false;
			if (Undefined) {
				subscriber.transferToDataSet((CDouble)null);
			} else {
				subscriber.transferToDataSet(new CDouble(Value * multiplier));
			}
		}

		/// <summary>The values' common unit, where ExtractValueUnit is set and they have one.</summary>
		private void updateValueUnit() {
			if (!extractValueUnit) {
				return;
			}
			string unit = null;
			Value[] values = subscriber.GetDataSetValues(true);
			for (int i = 0; i < values.Length; i++) {
				ReadOnlyFloatValue floatValue = values[i] as ReadOnlyFloatValue;
				string valueUnit = floatValue != null ? floatValue.Unit : null;
				if (i == 0) {
					unit = valueUnit;
				} else if (unit != valueUnit) {
					unit = null;
					break;
				}
			}
			if (unit != null || values.Length > 0) {
				ValueUnit = unit;
			}
		}

		private void showDataSetValue(double value) {
			settingValue = true;
			Value = value / multiplier;
			lastValue = ValueEx;
			settingValue = false;
			modified = false;
		}

		void IFloatValueSettable.setValue(double value) {
			showDataSetValue(value);
		}

		void IIntegerValueSettable.setValue(int value) {
			showDataSetValue(value);
		}

		void IPrimitiveValueSettable.setUndefined(bool value) {
			if (value) {
				showDataSetValue(double.NaN);
			}
		}

		bool IReadonlySettable.Readonly {
			set { ReadOnly = value; }
		}
		#endregion

		#region Display state
		void IDisplayStateListener.OnShow() {
			subscriber.Active = true;
			updateValueUnit();
		}

		void IDisplayStateListener.OnHide() {
			subscriber.Active = false;
		}
		#endregion

		#region User input
		/// <summary>
		/// A change of the number that the user typed marks the edit modified; the checkout handler,
		/// if any, is asked first and a refusal puts the last value back.
		/// </summary>
		protected override void OnTextChanged(EventArgs e) {
			DoubleEx value = ValueEx;
			bool changed = !settingValue && edit.Focused && !sameValue(value, lastValue);
			if (changed && checkoutHandler != null) {
				if (checkoutHandler(this, EventArgs.Empty)) {
					checkoutHandler = null;
				} else {
					showDataSetValue(lastValue.Valid ? lastValue.Value * multiplier : double.NaN);
					return;
				}
			}
			if (changed) {
				lastValue = value;
				modified = true;
				if (valueTransfer == ValueTransfer.OnChange) {
					TransferToDataSet();
				}
			}
			base.OnTextChanged(e);
		}

		private static bool sameValue(DoubleEx a, DoubleEx b) {
			return a.Valid ? b.Valid && a.Value == b.Value : !b.Valid;
		}

		protected override void OnLeave(EventArgs e) {
			base.OnLeave(e);
			if (valueTransfer == ValueTransfer.OnLeaveOrReturn) {
				TransferToDataSet();
			}
		}

		protected override void OnKeyPress(KeyPressEventArgs e) {
			base.OnKeyPress(e);
			if (!e.Handled && e.KeyChar == '\r' && valueTransfer == ValueTransfer.OnLeaveOrReturn) {
				TransferToDataSet();
				e.Handled = true;
			}
		}
		#endregion

		protected override void Dispose(bool disposing) {
			if (disposing) {
				subscriber.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
