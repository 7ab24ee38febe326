namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    /// <summary>
    /// Makes two simple linear transforms between temperature and voltage. 
    /// The second is based on the measured values of a band termistor
    /// that is placed at the bottom of a test tube.
    /// </summary>
    internal class LinearTempTransform
    {
        /// <summary>
        /// The reference voltage is copied once from the owner, so a later change on the owner does
        /// not reach this transform.
        /// </summary>
        private readonly double U_Ref;

        internal readonly double T_0V;

        internal readonly double T_URef;

        internal LinearTempTransform(TAMAirThermostatServerDevice owner,
            double t_0V, double t_URef)
        {
            this.U_Ref = owner.U_Ref;
            this.T_0V = t_0V;
            this.T_URef = t_URef;
        }

        /// <summary>
        /// Calculates the tempereature from the observed voltage.
        /// </summary>
        /// <param name="u">Voltage in mV.</param>
        /// <returns>Temperature in deg C.</returns>
        internal double CalculateTemperature(double u)
        {
            // Voltage as a fraction of the reference, e.g. u equal to half of U_Ref gives f 0.5
            // and a temperature halfway between T_0V and T_URef.
            double f = (u / U_Ref);
            double T = T_0V + f * (T_URef - T_0V);
            return T;
        }

        /// <summary>
        /// Calculates the voltage from the setpoint temperature.
        /// </summary>
        /// <param name="temperature">Temperature in deg C</param>
        /// <returns>Voltage in mV.</returns>
        internal double CalculateVoltage(double temperature)
        {
            // Inverse of CalculateTemperature; T_0V and T_URef must differ or this divides by
            // zero.
            double U = (temperature - T_0V) * U_Ref / (T_URef - T_0V);
            return U;
        }
    }
}
