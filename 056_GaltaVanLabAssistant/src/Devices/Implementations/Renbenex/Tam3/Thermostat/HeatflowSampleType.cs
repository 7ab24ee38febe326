namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    /// <summary>
    /// Unknown is last, so the default value is Isothermal rather than Unknown.
    /// </summary>
    public enum HeatflowSampleType {Isothermal, Sloped, Unknown, FixedBathTemperature = Isothermal, ThermalScan = Sloped }
}
