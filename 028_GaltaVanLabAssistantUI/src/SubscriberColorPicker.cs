/*
 * Shows a dataset value as a color, keeping it in step through a ControlSubscriber to which the
 * subscription properties delegate. Colors are exchanged as packed ARGB integers, with 0 read and
 * written as Color.Transparent. OnShow and OnHide switch the subscription on and off, and
 * FetchValues runs both to re-subscribe. A color change is pushed back to the dataset only when
 * the subscription reports no error and ValueTransfer is OnChange.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// A subscribing color picker.
	/// </summary>
	public class SubscriberColorPicker : GaltaVan.UI.ColorPicker, ISubscriberControl, GaltaVan.UI.IDisplayStateListener, IIntegerValueSettable, IFloatValueSettable, IPrimitiveValueSettable, IReadonlySettable {
		/// <summary>
		/// Holds the key, the activity flag and the error state; nearly every data member of this
		/// control forwards to it.
		/// </summary>
		private ControlSubscriber subscriber;

		public SubscriberColorPicker() {
		    subscriber = new ControlSubscriber(this);
		}

		#region Properties

		/// <summary>
		/// Specifies if the control should be subscribed to it's dataset value
		/// </summary>
		[Category("Behavior"), 
		 DefaultValue(false)]
		public bool Subscribe {
			get { return subscriber.Subscribe; }
			set { subscriber.Subscribe = value; }
		}

		private ValueTransfer m_valueTransfer = ValueTransfer.None;

		[Category("Behavior"), 
		 DefaultValue(ValueTransfer.None)]
		public ValueTransfer ValueTransfer {
			get { return m_valueTransfer; }
			set { m_valueTransfer = value; }
		}

		/// <summary>
		/// Only while active, it deactivates and then reactivates the subscriber so the values are
		/// loaded again; while hidden it does nothing, because the next OnShow activates it anyway.
		/// </summary>
		public void FetchValues() {
		    if ( subscriber.Active ) {
		        ((GaltaVan.UI.IDisplayStateListener)this).OnHide();
		        ((GaltaVan.UI.IDisplayStateListener)this).OnShow();
			}
        }
		
		public bool ReadOnlyDefault {
			get { return subscriber.ReadonlyDefault; }
			set { subscriber.ReadonlyDefault = value; }
		}

		public bool Readonly {
			set {
				this.ReadOnly = value;
			}
		}
		
		AcceptEventHandler checkoutHandler = null;

		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler = checkoutHandler;
		}

		[Category("Data"), 
		 DefaultValue("")]
		public string DataSetKey {
			get { return subscriber.DataSetKey; }
			set {
				subscriber.DataSetKey = value;
				convertValueToColor();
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
            convertValueToColor();
        }

        public void SetDataSetValues( Value[] values ) {
            subscriber.SetDataSetValues(values);
            convertValueToColor();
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
		
		protected void convertValueToColor() {
			lock (this) {
			switch (subscriber.getSubscribeError()) {
				case SubscribeError.OK:
					break;
				case SubscribeError.Illegal:
					break;
				case SubscribeError.NoCoop:
					break;
				default:
					break;
			}
			}	// lock
		}
		
		/// <summary>
		/// The cast truncates toward zero, so 255.9 is stored as 255 before the integer rule below
		/// applies.
		/// </summary>
		public void setValue(double value) {
            setValue((int)value);
		}
		/// <summary>
		/// 0 stands for Transparent; any other value is read as packed ARGB, e.g. -65536
		/// (0xFFFF0000) gives opaque red.
		/// </summary>
		public void setValue(int val) {
			if ( val == 0) {
				Color = Color.Transparent;
			} else {
				Color = Color.FromArgb(val);
			}
		}

		public override Color Color {
			get {
                // A hidden control gets no pushed updates, so the subscriber is asked to refresh
                // before the base color is read.
                if ( !subscriber.Active ) {
                    // Must make sure this has been updated...
                    subscriber.UpdateValues();
	            }
				return base.Color;
			}
			set {
				base.Color = value;
			}
		}
		
		[Category("Data"),
		 DefaultValue(true)]
		public override bool Undefined {
			get { return base.Undefined; }
			set {
				base.Undefined = value;
				convertValueToColor();
			}
		}

		void IPrimitiveValueSettable.setUndefined(bool value) {
			Undefined = value;
		}
		#endregion	

		/// <summary>
		/// Sends null when undefined; otherwise sends the color as a packed integer.
		/// </summary>
		public void TransferToDataSet() {
			if (Undefined) {
				subscriber.transferToDataSet((CInteger)null);
			} else {
				Color color = base.Color;
				int colorInt;
				// Color.Transparent.ToArgb() is 16777215 (0x00FFFFFF), so it is mapped to 0
				// explicitly to match setValue's reading of 0.
				if ( color == Color.Transparent) {
				    colorInt = 0;
				} else {
					colorInt = color.ToArgb();
				}
				subscriber.transferToDataSet(new CInteger(colorInt));
			}
		}
		
		void GaltaVan.UI.IDisplayStateListener.OnShow() {
            subscriber.Active = true;
		}
		void GaltaVan.UI.IDisplayStateListener.OnHide() {
            subscriber.Active = false;
		}
		
		/// <summary>
		/// Deactivates the subscription before the base control is torn down.
		/// </summary>
		protected override void Dispose( bool disposing ) {
		    if ( disposing ) {
		        subscriber.Active = false;
		    }
		    base.Dispose(disposing);
	    }

		
		protected override void OnColorChanged(System.EventArgs e) {
		    // With a subscription error the base handler is skipped, so ColorChanged listeners are
		    // not raised for this change.
		    if ( subscriber.getSubscribeError() != SubscribeError.OK) {			    
	            convertValueToColor();
	            return;
	        }
			if (ValueTransfer == ValueTransfer.OnChange) {
				TransferToDataSet();
			}
			base.OnColorChanged(e);
		}
	}
}
