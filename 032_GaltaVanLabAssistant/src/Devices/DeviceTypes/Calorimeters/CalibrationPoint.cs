/*
 * Immutable, serializable pair of a timestamp and a measured signal value. Its only constructor is
 * protected, so instances can be created only through derived classes.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters {
[Serializable]
public class CalibrationPoint {
    private DateTime timeDefinition;
    private double measuredSignal;

    protected CalibrationPoint(DateTime timeDefinition, double measuredSignal) {
        this.timeDefinition = timeDefinition;
        this.measuredSignal = measuredSignal;
    }
    
    public DateTime TimeDefinition {
        get {return this.timeDefinition;}
    }

    public double MeasuredSignal {
        get {return this.measuredSignal;}
    }
}
}
