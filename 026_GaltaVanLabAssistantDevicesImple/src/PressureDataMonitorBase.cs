using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    internal class PressureDataMonitorBase
    {
        private readonly DataSet m_pressureData;

        private bool? m_hasSensor;
        private double m_uZeroBar;
        private double m_uOneBar;

        internal PressureDataMonitorBase(DataSet pressureData)
        {
            m_pressureData = pressureData;
            // Subscribed before the first read so any later change to the dataset refreshes the
            // cached values.
            pressureData.ValueChanged.Add(pressureData_ValueChanged);
            UpdatePressureData();
        }

        private void UpdatePressureData()
        {
            // It may be there in the dataset, but not defined until the instrument
            // is initialized.
            if (m_pressureData.isDefined("hasSensor"))
            {
                // Stays null until the instrument defines the value, so callers can tell "unknown"
                // from "no sensor".
                m_hasSensor = CBoolean.ToNullable(m_pressureData.getBoolean("hasSensor"));
            }
            else
            {
                m_hasSensor = null;
            }

            // Don't need to convert the voltages, though, since only the
            // ratio is being used.
            m_uZeroBar = m_pressureData.getRawFloat("uZeroBar");
            m_uOneBar = m_pressureData.getRawFloat("uOneBar");
        }

        internal bool? HasSensor
        {
            get { return m_hasSensor; }
        }

		/// <summary>
		/// Converts the voltage from the pressure sensor to the actual
		/// pressure in bar.
		/// </summary>
		/// <param name="uPressureSensor">Voltage from the sensor.</param>
		/// <returns>The pressure in bar.</returns>
		internal double ConvertVoltageToPressure(double uPressureSensor)
		{
			// Linear two-point map: uZeroBar gives 0 and uOneBar gives 1. With uZeroBar 0.5 and
			// uOneBar 1.5, a reading of 2.0 gives (2.0 - 0.5) / 1.0 = 1.5 bar. Equal references
			// divide by zero and yield infinity or NaN.
			double uBar = ((uPressureSensor - m_uZeroBar) / (m_uOneBar - m_uZeroBar));
			return uBar;
		}

        private void pressureData_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            UpdatePressureData();
        }
    }
}
