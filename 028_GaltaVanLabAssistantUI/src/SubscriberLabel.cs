/*
 * Shows a number from a data-set subscription as formatted text with a unit and an SI prefix. A
 * ControlSubscriber owns the subscription. Values arrive through the value-settable interfaces,
 * which write Value. onUnitChange works out the displayed unit and a default prefix from the
 * subscribed values and WantedUnit. It sets a divisor, multiplier, and actualUnit, then renders.
 * convertValueToString turns Value divided by multiplier into Text using Format, the prefix and
 * MaxPrecision, and appends the unit symbol. In the designer, the label reports a defined sample
 * value.
 */
using System;
using System.ComponentModel;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using System.Windows.Forms;


namespace GaltaVan.LabAssistant.UI
{
    public class SubscriberLabel : Label, ISubscriberControl, IDisplayStateListener, IIntegerValueSettable, IFloatValueSettable, IStringValueSettable, IBooleanValueSettable, IPrimitiveValueSettable, IReadonlySettable
    {
        private string m_DefaultPrefix;
        private string m_Format = "e";
        private double m_Value;
        private bool m_Undefined = true;
        private bool m_UseValueUnit = true;
        private GaltaVan.Util.Unit m_WantedUnit;
        private ControlSubscriber subscriber;
        private GaltaVan.Util.Unit actualUnit;
        /// <summary>
        /// The largest accepted precision, 310, is also the starting value; MaxPrecision rejects
        /// anything above it.
        /// </summary>
        private int maxPrecision = 310;
        private AcceptEventHandler checkoutHandler;
        /// <summary>
        /// Divisor applied to Value when rendering; onUnitChange resets it to 1 and replaces it
        /// when a unit conversion applies.
        /// </summary>
        private double  multiplier = 1;

        public SubscriberLabel()
        {
            // The subscriber must exist before Subscribe is set, because the property forwards to
            // it.
            subscriber = new ControlSubscriber(this);
            Subscribe = true;
        }

        #region Appearance properties
        [
        Category("Appearance"),
        DefaultValue(""),
        Description("The prefix to use when value is 0 or undefined.")
        ]
        public string DefaultPrefix
        {
            get
            {
                return m_DefaultPrefix;
            }
            set
            {
                // Null and empty both mean no default prefix. A single character that Prefix
                // recognises replaces the prefix. Any other string, such as two characters, keeps
                // the previous prefix, but the text is still re-rendered.
                if (value == null)
                {
                    m_DefaultPrefix = value;
                }
                else
                {
                    int len = value.Length;
                    if (len == 0)
                    {
                        m_DefaultPrefix = null;
                    }
                    else if (len == 1 && Prefix.fromChar(value[0]) != Prefix.ERROR)
                    {
                        m_DefaultPrefix = value;
                    }
                }
				convertValueToString();
            }
        }

		/// <summary>
		/// An undefined value leaves the number part empty, so only the unit symbol, if any, is
		/// shown.
		/// </summary>
		protected virtual void convertValueToString()
		{
            string str = "";
            // Only the first character of the default prefix is used; an absent prefix becomes
            // Prefix.UNDEFINED.
            Prefix prefix = (m_DefaultPrefix == null || m_DefaultPrefix.Length == 0) ? Prefix.UNDEFINED : Prefix.FromChar(m_DefaultPrefix[0]);
            if (!this.Undefined)
            {
                str = NumberConvert.DoubleToString(Value / multiplier, m_Format, actualUnit, prefix, maxPrecision);
            }
            Unit resultUnit = actualUnit;
            if (resultUnit != null)
            {
                str += resultUnit.GetSymbolString(false);
            }
            Text = str;
		}

        /// <summary>
        /// When value units are used, this scans every subscribed value. A unit name is only read
        /// from ReadOnlyFloatValue, and a prefix from an integer "defaultPrefix" exponent in the
        /// value's info. The first value sets both; any later value that disagrees clears them. For
        /// example, W and W keep W, while W and V give no unit. With no values, both stay unset.
        /// The unit then comes from a conversion to WantedUnit, from the value's own unit, or from
        /// WantedUnit alone.
        /// </summary>
        protected void onUnitChange()
        {
            Unit valueUnit = null;
            if (m_UseValueUnit)
            {
                GaltaVan.DataSets.Value[] values = subscriber.GetDataSetValues(true);
                string valueUnitName = null;
                Prefix valueDefaultPrefix = Prefix.UNDEFINED;
                if (values.Length > 0)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        GaltaVan.DataSets.Value value = values[i];
                        DataSet info = value.getInfo();
                        string unit = null;
                        Prefix prefix = Prefix.UNDEFINED;
                        if (value is ReadOnlyFloatValue)
                        {
                            unit = ((ReadOnlyFloatValue)value).Unit;
                        }
                        if (info != null && info.exists("defaultPrefix"))
                        {
                            GaltaVan.Util.CInteger i2 = info.getInteger("defaultPrefix");
                            if (i2 != null)
                            {
                                prefix = Prefix.FromExponent(i2.intValue());
                            }
                            
                        }
                        if (i == 0)
                        {
                            valueDefaultPrefix = prefix;
                            valueUnitName = unit;
                        }
                        else
                        {
                            if (!string.Equals(valueUnitName, unit))
                            {
                                valueUnitName = null;
                            }
                            if (valueDefaultPrefix != prefix)
                            {
                                valueDefaultPrefix = Prefix.UNDEFINED;
                            }
                        }
                    }
                }
                valueUnit = valueUnitName != null ? Unit.Create(valueUnitName) : null;
                // setDefaultPrefix ignores an undefined prefix, so disagreeing prefixes leave the
                // current default prefix in place.
                setDefaultPrefix(valueDefaultPrefix);
            }
            this.multiplier = 1;
            if (valueUnit != null)
            {
                if (m_WantedUnit != null)
                {
                    // The conversion's multiplier becomes the rendering divisor and its unit is
                    // shown. A value of 5000 with a multiplier of 1000 is rendered from 5.
                    Unit.Conversion conversion = valueUnit.WantUnit(m_WantedUnit);
                    this.multiplier = conversion.multiplier;
                    actualUnit = conversion.unit;
                }
                else
                {
                    actualUnit = valueUnit;
                }
            }
            else
            {
                // Without a value unit, including when value units are off, WantedUnit is shown as
                // is and may be null.
                actualUnit = m_WantedUnit;
            }
            convertValueToString();
        }
        
        [
        Category("Appearance"),
        DefaultValue("e"),
        Description("Defines how to format the value")
        ]
        public string Format
        {
            get
            {
                return m_Format;
            }
            set
            {
                // A null or empty format is ignored and the previous format stays.
                if (value == null || value.Length == 0)
                {
                    return;
                }
                m_Format = value;
            }
        }
        
        /**
         * Get the value of undefined 
         * @return    the value of undefined
         */
        public bool Undefined
        {
            get
            {
                // Reported as defined in the designer, so the sample value is rendered there.
                if (DesignMode)
                {
                    return false;
                }
                return m_Undefined;
            }
            set
            {
                m_Undefined = value;
			    convertValueToString();
            }
        }

        [
        Category("Behavior"),
        DefaultValue(true),
        Description("Use the unit from the dataset value, if it exists.")
        ]
        public bool UseValueUnit
        {
            set
            {
                m_UseValueUnit = value;
                convertValueToString();
            }
            get
            {
                return m_UseValueUnit;
            }
        }

        [
        DefaultValue(310), 
        ]
        public int MaxPrecision
        {
            set
            {
                // Accepts 0 to 310 inclusive and re-renders; values outside that range throw
                // ArgumentException and leave the precision unchanged.
                if (value >= 0 && value <= 310)
                {
                    maxPrecision = value;
                    convertValueToString();
                }
                else
                {
                    throw new ArgumentException("MaxPrecision must be between 0 and " + 310);
                }
            }
            get
            {
                return maxPrecision;
            }
        }

        public double Value
        {
            set
            {
                // Setting a value also marks it defined, so Undefined must be set afterwards if
                // the value is not meaningful.
                m_Value = value;
                m_Undefined = false;
                convertValueToString();
            }
            get
            {
                // In the designer, the sample 123.456789 is scaled by multiplier and divided by
                // the default prefix's multiplier. Rendering divides by multiplier again, so the
                // sample is shown as 123.456789 with the chosen prefix.
                if (DesignMode)
                {
                    Prefix prefix = (m_DefaultPrefix == null || m_DefaultPrefix.Length == 0) ? Prefix.UNDEFINED : Prefix.FromChar(m_DefaultPrefix[0]);
                    if (prefix.Valid)
                    {
                        return 123.456789 * multiplier / Prefix.GetMultiplier(prefix);    
                    }
                    else
                    {
                        return 123.456789 * multiplier;
                    }
                }
                else
                {
                    return m_Value;
                }
            }
        }
        
        /**
         * Set the value of wantedUnit. 
         * @param wantedUnit    Value to assign to wantedUnit.
         */
        [
        Category("Appearance"),
        DefaultValue(""),
        Description("The wanted unit of the value, if useValueUnit is true and wantedUnit is entered, the unit is converted to wantedUnit.")
        ]
        public string WantedUnit
        {
            set
            {
                // onUnitChange already renders, so the text is produced twice for one change.
                this.m_WantedUnit = Unit.Create(value);
				this.onUnitChange();
				convertValueToString();
            }
            
            /**
	         * Get the value of wantedUnit. 
	         * @return    the value of wantedUnit
	         */
            get
            {
                if (m_WantedUnit == null)
                {
                    // Returns an empty string rather than null when no wanted unit is set.
                    return "";
                }
                return m_WantedUnit.GetSymbolString(true);
            }
        }
        
        #endregion
        #region Setting values
        /**
         * Set the defaultPrefix of the data to be showned, using its exponent. 
         * @param prefixExponent The exponent of the new default prefix.  
         */
        public void setDefaultPrefix(int prefixExponent)
        {
            // An exponent that is not a valid prefix leaves the default prefix unchanged.
            if (Prefix.IsExponentValidPrefix(prefixExponent))
            {
                DefaultPrefix = Prefix.GetStr(Prefix.FromExponent(prefixExponent));
            }
        }

        /**
         * Set the defaultPrefix of the data to be showned, using an actual prefix instance. 
         * @param prefix The new default prefix.  
         */
        public void setDefaultPrefix(Prefix prefix)
        {
            if (prefix.Valid)
            {
                DefaultPrefix = Prefix.GetStr(prefix);
            }
        }
        #endregion
        #region Interface implementation IFloatValueSettable
        void IFloatValueSettable.setValue(double value)
        {
            Value = value;
        }
        #endregion
        #region Interface implementation IIntegerValueSettable
        void IIntegerValueSettable.setValue(int value)
        {
            Value = value;
        }
        #endregion
        #region Interface implementation IBooleanValueSettable
        void IBooleanValueSettable.setValue(bool value)
        {
            // true is shown as 1 and false as 0.
            Value = value ? 1 : 0;
        }
        #endregion
        #region IStringValueSettable Members
        void IStringValueSettable.setValue(string value)
        {
            // Uses double.Parse, so text that is not a number throws FormatException and the
            // displayed value is not changed.
            Value = double.Parse(value);
        }
        #endregion
        #region IPrimitiveWidget Members
        void IPrimitiveValueSettable.setUndefined(bool value)
        {
            Undefined = value;
        }
        #endregion
        #region Interface implementation ValueTransfer
        /**
         * Get the value of valueTransfer. 
         * @return    the value of valueTransfer
         */
        public GaltaVan.LabAssistant.UI.ValueTransfer ValueTransfer
        {
            get
            {
				// Always None; the setter discards any value.
				return GaltaVan.LabAssistant.UI.ValueTransfer.None;
            }
            set
            {
            }
        }
        #endregion
        #region Interface implementation ReadonlySettableWidget

        /**
         * Sets if the widget is to be a readonly widget. If so the widget will checkout all values given to it, 
         * that is overwriting any other value. 
         * @param readOnlyDefault
         */
        [
        Browsable(false), 
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public bool ReadOnlyDefault
        {
            set
            {
                subscriber.ReadonlyDefault = value;
            }
            get
            {
                return subscriber.ReadonlyDefault;
            }
        }

        /**
         * Sets if the widget is readonly. If true syncValue will not do any checkout. If accepting is needed use setCheckout. 
         * @param readonly
         */
        public bool Readonly
        {
            set
            {
            }
        }

        /**
         * Sets the AcceptEventHandler to be used when this widget is not in readonly mode and want to do a checkout. 
         * @param handler AcceptEventHandler
         */
        public void SetCheckout(AcceptEventHandler checkoutHandler)
        {
            this.checkoutHandler = checkoutHandler;
        }
        #endregion
        #region Interface implementation RefreshableWidget

        /**
         * Fetches the datasetvalues from the datasets, giving this widget new datasetvalues and updating its view.
         */
        public void FetchValues()
        {
            // Only when active, the subscriber is switched off and on again through the hide and
            // show handlers, which also re-derives the unit.
            if (subscriber.Active)
            {
                (this as IDisplayStateListener).OnHide();
                (this as IDisplayStateListener).OnShow();
            }
        }
        #endregion
        #region Interface implementation SubscriberWidget
        /**
        * Sets the subscriber's copy flag to <code>true</code> or <code>false</code>. 
        * @param subscribe 
        */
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

        /**
        * Transfer its value(s) to its <code>DataSetValue</code>(s). This widget does not need any transfer, this 
        * method will do nothing.   
        */
        public void TransferToDataSet()
        {

        }
        #endregion
        #region Interface implementation DataSetKeyWidget
        /**
         * Sets the dataSetKey. 
         */
        [
        Category("Appearance"),
        DefaultValue("")
        ]
        public string DataSetKey
        {
            get
            {
                return subscriber.DataSetKey;
            }
            set
            {
                // After the subscription changes, units are re-derived when enabled, and the text
                // is always rendered again.
                subscriber.DataSetKey = value;
				if (m_UseValueUnit)
				{
					onUnitChange();
				}
				convertValueToString();
            }
        }
        /**
         * Get the value of DataSetValue
         * @return                The current value of the DataSetValue.
         * @see                #setDataSetValue
         */
        public GaltaVan.DataSets.Value GetDataSetValue(bool useKey)
        {
            return subscriber.GetDataSetValue(useKey);
        }

        /**
         * Get the value of DataSetValues
         * @return                The current value of the DataSetValues.
         * @see                #setDataSetValues
         */
        public GaltaVan.DataSets.Value[] GetDataSetValues(bool useKey)
        {
            return subscriber.GetDataSetValues(useKey);
        }

        /**
         * Set the value of DataSetValue. This will also update the view. 
         * @see                #getDataSetValue
         */
        public void SetDataSetValue(GaltaVan.DataSets.Value value)
        {
            // Re-derives the unit from the new value when value units are enabled, then renders.
            subscriber.SetDataSetValue(value);
			if (m_UseValueUnit)
			{
				onUnitChange();
			}
			convertValueToString();
        }

        /**
         * Set the value of DataSetValues. This will also update the view. 
         * @see                #getDataSetValues
         */
        public void SetDataSetValues(GaltaVan.DataSets.Value[] value)
        {
            subscriber.SetDataSetValues(value);
			if (m_UseValueUnit)
			{
				onUnitChange();
			}
			convertValueToString();
        }

        [
        Browsable(false), 
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public IMultiValueProvider MultiValueProvider
        {
            set
            {
                subscriber.MultiValueProvider = value;
            }
            get
            {
                return subscriber.MultiValueProvider;
            }
        }
        #endregion // Interface implementation DataSetKeyWidget
        #region Interface implementation DisplayStateListener
        protected void OnShowWork()
        {
            // Activates the subscription before deriving units, because the unit comes from the
            // subscribed values.
            subscriber.Active = true;
			if (m_UseValueUnit)
			{
				onUnitChange();
			}
        }


        void IDisplayStateListener.OnShow()
        {
            OnShowWork();
        }

        protected void OnHideWork()
        {
            subscriber.Active = false;
        }

        void IDisplayStateListener.OnHide()
        {
            OnHideWork();
        }
            
        #endregion
        
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }
    
    }
}
