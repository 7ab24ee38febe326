/*
 * Binds a radio button to a data-set value through a ControlSubscriber, which handles every
 * data-set property and method. Incoming values set Checked while settingValue is raised, so
 * OnCheckedChanged does not count them as user edits. A user change marks the button modified and,
 * in Immediate or OnLeaveOrReturn mode, writes the Tag integer at once. The display-state
 * callbacks switch the subscriber's Active flag, and FetchValues cycles it off and then on.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Radio button bound to a data set value. The button is checked
	/// when the value equals the integer stored in its Tag.
	/// </summary>
	public class SubscriberRadioButton : System.Windows.Forms.RadioButton, ISubscriberControl,
		IDisplayStateListener, IBooleanValueSettable, IIntegerValueSettable,
		IFloatValueSettable, IPrimitiveValueSettable, IReadonlySettable
	{
		private ControlSubscriber subscriber;
		private ValueTransfer valueTransfer = ValueTransfer.None;
		/// <summary>
		/// True only after a user-driven change. It is cleared by every incoming value and by each
		/// call to TransferToDataSet.
		/// </summary>
		private bool modified;
		/// <summary>
		/// Raised around Checked assignments made from data, so OnCheckedChanged can tell them
		/// apart from user clicks.
		/// </summary>
		private bool settingValue;
		private AcceptEventHandler checkoutHandler;

		public SubscriberRadioButton()
		{
			subscriber = new ControlSubscriber(this);
		}

		/// <summary>
		/// Only the checked button writes. When the user moves the selection, the button that
		/// became checked writes its own Tag, and the one that was unchecked just clears its flag.
		/// Tag must hold a boxed int, or the unboxing throws.
		/// </summary>
		public void TransferToDataSet()
		{
			if (modified && Checked)
			{
				subscriber.transferToDataSet(new CInteger((int) this.Tag));
			}
			modified = false;
		}

		/// <summary>
		/// True maps to 1 and false to 0, so true checks the button whose Tag is 1.
		/// </summary>
		void IBooleanValueSettable.setValue(bool value)
		{
			((IIntegerValueSettable) this).setValue(value ? 1 : 0);
		}

		void IIntegerValueSettable.setValue(int value)
		{
			settingValue = true;
			// With a Tag of 2, a value of 2 checks the button and a value of 3 unchecks it.
			Checked = value == (int) this.Tag;
			settingValue = false;
			modified = false;
		}

		/// <summary>
		/// The cast truncates toward zero, so 2.9 selects the button tagged 2.
		/// </summary>
		void IFloatValueSettable.setValue(double value)
		{
			((IIntegerValueSettable) this).setValue((int) value);
		}

		/// <summary>
		/// Unchecks the button whatever the argument is, and clears the modified flag.
		/// </summary>
		void IPrimitiveValueSettable.setUndefined(bool value)
		{
			settingValue = true;
			Checked = false;
			settingValue = false;
			modified = false;
		}

		protected override void OnCheckedChanged(EventArgs e)
		{
			if (!settingValue)
			{
				modified = true;
				// Both of these modes write immediately. With None, the flag stays set until
				// something calls TransferToDataSet.
				if (valueTransfer == ValueTransfer.Immediate ||
					valueTransfer == ValueTransfer.OnLeaveOrReturn)
				{
					TransferToDataSet();
				}
			}
			// Base runs last, so CheckedChanged listeners run after any immediate transfer.
			base.OnCheckedChanged(e);
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IMultiValueProvider MultiValueProvider
		{
			get
			{
				return subscriber.MultiValueProvider;
			}
			set
			{
				subscriber.MultiValueProvider = value;
			}
		}

		[Description("Dataset key to use as path to the data set value.")]
		[DefaultValue("")]
		[Category("Data")]
		public string DataSetKey
		{
			get
			{
				return subscriber.DataSetKey;
			}
			set
			{
				subscriber.DataSetKey = value;
			}
		}

		public void SetDataSetValue(Value value)
		{
			subscriber.SetDataSetValue(value);
		}

		public void SetDataSetValues(Value[] value)
		{
			subscriber.SetDataSetValues(value);
		}

		public Value GetDataSetValue(bool useKey)
		{
			return subscriber.GetDataSetValue(useKey);
		}

		public Value[] GetDataSetValues(bool useKey)
		{
			return subscriber.GetDataSetValues(useKey);
		}

		[Category("Behavior")]
		[Description("Indicates whether the control should subscribe on changes in the dataset value")]
		[DefaultValue(false)]
		public bool Subscribe
		{
			get
			{
				return subscriber.Subscribe;
			}
			set
			{
				subscriber.Subscribe = value;
			}
		}

		[DefaultValue(ValueTransfer.None)]
		[Description("Indicates how the value should be transfered from the control to the dataset.")]
		[Category("Behavior")]
		public ValueTransfer ValueTransfer
		{
			get
			{
				return valueTransfer;
			}
			set
			{
				valueTransfer = value;
			}
		}

		public bool ReadOnlyDefault
		{
			get
			{
				return subscriber.ReadonlyDefault;
			}
			set
			{
				subscriber.ReadonlyDefault = value;
			}
		}

		public bool Readonly
		{
			set
			{
				// The setter only switches Enabled, so a read-only button is also greyed out.
				this.Enabled = !value;
			}
		}

		public void SetCheckout(AcceptEventHandler checkoutHandler)
		{
			this.checkoutHandler = checkoutHandler;
		}

		public void FetchValues()
		{
			// Nothing happens while the button is inactive. When it is active, Active is switched
			// off and then back on, in that order.
			if (subscriber.Active)
			{
				((IDisplayStateListener) this).OnHide();
				((IDisplayStateListener) this).OnShow();
			}
		}

		void IDisplayStateListener.OnShow()
		{
			subscriber.Active = true;
		}

		void IDisplayStateListener.OnHide()
		{
			subscriber.Active = false;
		}
	}
}
