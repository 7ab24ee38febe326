namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    /// <summary>
    /// Unknown is last, so the default value is Isothermal rather than Unknown.
    /// </summary>
    public enum HeatflowSampleType {Isothermal, Sloped, Unknown,
        // The callers' names: sampled at a fixed bath temperature, during a scan, or decided from
        // the bath's state
        FixedBathTemperature = Isothermal, ThermalScan = Sloped, GetStatus = Unknown }
}
