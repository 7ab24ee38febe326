/*
 * Check box bound to a dataset value through a ControlSubscriber; it stores its state as a boolean
 * plus an undefined flag and draws undefined as the indeterminate state. Values arriving from the
 * data side through the Settable interfaces update the display without marking the control
 * modified. The public Value and Undefined setters and user clicks do set modified, so
 * TransferToDataSet writes the value back. ValueTransfer chooses when that write happens: on each
 * state change, or on losing focus or validation. The subscriber is active while the window handle
 * exists and the control is shown.
 */
namespace GaltaVan.LabAssistant.UI
{
	using System;
	using System.Collections;
	using System.Security.Permissions;
	using System.Windows.Forms;
	using System.ComponentModel;

	using GaltaVan.DataSets;
	using GaltaVan.UI;
	using GaltaVan.Util;

	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.DataSets;

	[Designer(typeof(SubscriberCheckbox.Designer))]
	public class SubscriberCheckbox : CheckBox, ISubscriberControl, IDisplayStateListener, IIntegerValueSettable, IBooleanValueSettable, IFloatValueSettable, IStringValueSettable, IPrimitiveValueSettable, IReadonlySettable
	{

		// class Designer
		internal class Designer : System.Windows.Forms.Design.ControlDesigner
		{
			/// <summary>
			/// Hides AutoCheck, Checked and CheckState from the property grid and from
			/// designer-generated code, so the state is set through Value and Undefined instead.
			/// </summary>
			protected override void PreFilterProperties(System.Collections.IDictionary properties)
			{
				base.PreFilterProperties (properties);
				properties["AutoCheck"] = TypeDescriptor.CreateProperty(typeof(SubscriberCheckbox),
						(System.ComponentModel.PropertyDescriptor)properties["AutoCheck"],
						new System.ComponentModel.BrowsableAttribute(false),
						new System.ComponentModel.DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden));
				properties["Checked"] = TypeDescriptor.CreateProperty(typeof(SubscriberCheckbox),
						(System.ComponentModel.PropertyDescriptor)properties["Checked"],
						new System.ComponentModel.BrowsableAttribute(false),
						new System.ComponentModel.DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden));
				properties["CheckState"] = TypeDescriptor.CreateProperty(typeof(SubscriberCheckbox),
						(System.ComponentModel.PropertyDescriptor)properties["CheckState"],
						new System.ComponentModel.BrowsableAttribute(false),
						new System.ComponentModel.DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden));

			}
		}

		private bool m_readonly;

		private bool m_value;
		private bool m_undefined;
		private bool m_userThreeState;
		/// <summary>
		/// True when the state came from the control side and has not been written yet; data-side
		/// setters clear it after assigning, and TransferToDataSet clears it after writing.
		/// </summary>
		private bool modified;

		private ControlSubscriber subscriber;

		public event CancelEventHandler CheckStateChanging;

		/// <summary>
		/// Setting Undefined goes through its setter, so a new control starts indeterminate with
		/// modified already set.
		/// </summary>
		public SubscriberCheckbox()
		{
			subscriber = new ControlSubscriber(this);
			Undefined = true;
			m_userThreeState = false;
		}

		[ DefaultValue( false )]
		public bool Readonly
		{
			get
			{
				return m_readonly;
			}
			set
			{
				m_readonly = value;
			}
		}

		[Category("Behavior"), DefaultValue(false)]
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

		private ValueTransfer m_valueTransfer = ValueTransfer.None;
		/// <summary>
		/// Indicates how and when values should transferred to the dataset.
		/// </summary>
		[
		Category("Behavior"),
		DefaultValue(ValueTransfer.None),
		]
		public ValueTransfer ValueTransfer
		{
			get
			{
				return m_valueTransfer;
			}
			set
			{
				m_valueTransfer = value;
			}
		}

		/// <summary>
		/// Switching the subscriber off and back on makes it read the dataset again; nothing
		/// happens while it is inactive.
		/// </summary>
		public void FetchValues()
		{
			if (subscriber.Active)
			{
				((IDisplayStateListener)this).OnHide();
				((IDisplayStateListener)this).OnShow();
			}
		}

		[
		DefaultValue( "" ),
		Category( "Data" )
		]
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

		/// <summary>
		/// Guards the control's own state writes, so OnCheckStateChanged passes them straight
		/// through instead of treating them as user input.
		/// </summary>
		private bool changingCheckState = false;
		private void updateCheckbox()
		{
			changingCheckState = true;
			// ThreeState follows the undefined flag, so the indeterminate state is only available
			// while the value is undefined.
			ThreeState = m_undefined;
			CheckState = m_undefined ? CheckState.Indeterminate : (m_value ? CheckState.Checked : CheckState.Unchecked);
			changingCheckState = false;
		}

		[
		DefaultValue(false),
		Category("Data")
		]
		public bool Value
		{
			get
			{
				return m_value;
			}
			set
			{
				m_value = value;
				m_undefined = false;
				updateCheckbox ();
				modified = true;
			}
		}

		/// <summary>
		/// Data-side setter: clears modified so the value just received is not written back to the
		/// dataset.
		/// </summary>
		void IBooleanValueSettable.setValue(bool value)
		{
			this.Value = value;
			modified = false;
		}

		[
		DefaultValue(true),
		Category( "Data" )
		]
		public bool Undefined
		{
			get
			{
				return m_undefined;
			}
			set
			{
				m_undefined = value;
				updateCheckbox();
				modified = true;
			}
		}

		void IPrimitiveValueSettable.setUndefined(bool value)
		{
			this.Undefined = value;
			modified = false;
		}

		public GaltaVan.DataSets.Value GetDataSetValue(bool useKey)
		{
			return subscriber.GetDataSetValue(useKey);
		}

		public GaltaVan.DataSets.Value[] GetDataSetValues(bool useKey)
		{
			return subscriber.GetDataSetValues(useKey);
		}

		public void SetDataSetValue(GaltaVan.DataSets.Value value)
		{
			subscriber.SetDataSetValue(value);
		}
		
		public void SetDataSetValues(GaltaVan.DataSets.Value[] value)
		{
			subscriber.SetDataSetValues(value);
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

		AcceptEventHandler checkoutHandler;
		public void SetCheckout(AcceptEventHandler checkoutHandler)
		{
			this.checkoutHandler = checkoutHandler;
		}

		/// <summary>
		/// Enables or disables multi-value support.
		/// </summary>
		/// <remarks>
		/// Disabled by default. Setting this property to true means that
		/// changes made to the value or undefined property will be transferred
		/// to the subscribed dataset row(s) supplied be the corresponding get
		/// methods.
		/// </remarks>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public GaltaVan.DataSets.IMultiValueProvider MultiValueProvider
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
		
		/// <summary>
		/// Any nonzero number counts as checked: 2 or -0.5 shows checked, and 0 shows unchecked.
		/// </summary>
		void IIntegerValueSettable.setValue(int value)
		{
			this.Value = value != 0;
			modified = false;
		}

		void IFloatValueSettable.setValue(double value)
		{
			this.Value = value != 0;
			modified = false;
		}

		/// <summary>
		/// A null string makes the value undefined. Other text goes through Boolean.Parse, which
		/// accepts True or False in any letter case and throws FormatException otherwise, before
		/// modified is touched.
		/// </summary>
		void IStringValueSettable.setValue(string value)
		{
			if(value == null) 
				this.Undefined = true; 
			else
				this.Value = System.Boolean.Parse(value);
			modified = false;
		}

		/// <summary>
		/// Writes only when modified, sending a null CBoolean for an undefined value, so repeated
		/// calls after one change write only once.
		/// </summary>
		public void TransferToDataSet()
		{
			if(modified)
			{
				if (this.Undefined) 
					subscriber.transferToDataSet((CBoolean)null);
				else
					subscriber.transferToDataSet(new CBoolean(Value));
				modified = false;
			}
		}

		protected virtual void OnCheckStateChanging ( CancelEventArgs e )
		{
		    if ( this.CheckStateChanging != null )
				this.CheckStateChanging ( this, e );
		}

		protected override void OnCheckStateChanged(EventArgs e)
		{
			if(changingCheckState) 
			{
				base.OnCheckStateChanged(e);
				return;
			}
			// With a subscribe error the box falls back to undefined; when read-only, the stored
			// state is redrawn, which undoes the click.
			if(subscriber.getSubscribeError() != SubscribeError.None) 
			{
				this.Undefined = true;
			} 
			else if (m_readonly) 
			{
				updateCheckbox();
			} 
			else 
			{
				// A CheckStateChanging handler can cancel the change, in which case the stored
				// state is redrawn.
				CancelEventArgs eventArgs = new CancelEventArgs ();
				this.OnCheckStateChanging ( eventArgs );
				if ( !eventArgs.Cancel )
				{
					switch (this.CheckState) 
					{
						case CheckState.Checked:
							m_value = true;
							m_undefined = false;
							break;
						case CheckState.Unchecked:
							m_value = false;
							m_undefined = false;
							break;
						// Indeterminate leaves the previous m_value as it was.
						case CheckState.Indeterminate:
							m_undefined = true;
							break;
					}
					// While m_userThreeState is false, an indeterminate state reached by clicking
					// is turned into unchecked.
					if(!m_userThreeState && m_undefined) 
					{
						m_undefined = false;
						m_value = false;					
					}
					
					modified = true;
					this.updateCheckbox();
					if (m_valueTransfer == ValueTransfer.OnStateChange)
						this.TransferToDataSet();
				}
				else
				{
					updateCheckbox();
				}
			}
			base.OnCheckStateChanged(e);
		}

		protected override void OnLostFocus(EventArgs e)
		{
			// Leaving the control can raise both OnLostFocus and OnValidated; the second call
			// writes nothing because the first one cleared modified.
			if(this.m_valueTransfer == ValueTransfer.OnLeaveOrReturn)
			{
				TransferToDataSet();
			}
			base.OnLostFocus (e);
		}

		protected override void OnValidated(EventArgs e)
		{
			if(this.m_valueTransfer == ValueTransfer.OnLeaveOrReturn)
			{
				TransferToDataSet();
			}
			base.OnValidated (e);
		}

		void IDisplayStateListener.OnShow()
		{
			subscriber.Active = true;
		}

		void IDisplayStateListener.OnHide()
		{
			subscriber.Active = false;
		}

		/// <summary>
		/// The subscriber is active only while the window handle exists, and Dispose switches it
		/// off as well.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated (e);
			subscriber.Active = true;
		}

		protected override void OnHandleDestroyed(EventArgs e)
		{
			subscriber.Active = false;
			base.OnHandleDestroyed (e);
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				subscriber.Active = false;
			}
			base.Dispose(disposing);
		}
	}
}
