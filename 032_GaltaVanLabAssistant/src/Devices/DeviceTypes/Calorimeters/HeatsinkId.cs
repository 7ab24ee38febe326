using System;


namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters {
  [Serializable]
  public class HeatsinkId {
    private string name;
    
    public HeatsinkId(string name) {
        this.name = name;
    }
    
    public string Name {
        get { return name; }
    }
    
    public override bool Equals(Object obj) {        
      if (obj == null || obj.GetType()!=GetType())  // This check is done explicitly to make
          return false;                       // sure that comparison with derived types
                                              // always result in false. Otherwise, if
                                              // the derived type does not override Equals,
                                              // Object.Equals will return true if they are the
                                              // same object.
        
        HeatsinkId o=(HeatsinkId)obj;
        return string.Equals(name, o.name);
    }

    public override int GetHashCode() {
      // Throws if name is null, although Equals accepts null names.
      return name.GetHashCode();
    }
  }
}
