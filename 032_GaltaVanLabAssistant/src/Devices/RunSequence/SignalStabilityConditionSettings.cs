/*
 * Stores signal-stability condition parameters in the base class's data set, keyed by tags. The
 * default constructor seeds default condition settings with the unit "W". The copy constructor and
 * Clone rely on the base copy, and Assign adds nothing beyond the base. Every property is nullable
 * and maps to its own key.
 */
namespace GaltaVan.LabAssistant.Devices.RunSequence
{
  using System;

  using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
  using GaltaVan.LabAssistant.Devices.RunSequences;
  using GaltaVan.LabAssistant.Experiments.Controllers;

  [Serializable]
  public class SignalStabilityConditionSettings : DataSetSequenceItemSettings
  {
    public SignalStabilityConditionSettings()
    {
      var settings = this.SettingsData;
      SignalConditionsHelper.SetDefaultConditionSettings(settings, "W");
    }
    
    public SignalStabilityConditionSettings(SignalStabilityConditionSettings other)
      : base(other)
    {
    }

    public override SequenceItemSettings Clone()
    {
      return new SignalStabilityConditionSettings(this);
    }

    public override bool Assign(SequenceItemSettings other)
    {
      return base.Assign(other);
    }

    /// <summary>
    /// Stored as an int under SignalConditionTags.Level and cast to the enum, so a stored 2 reads
    /// back as (SignalConditionsLevel)2 even if no member has that value.
    /// </summary>
    public SignalConditionsLevel? Level
    {
      get
      {
        var levelValue = this.GetInt(SignalConditionTags.Level);
        return levelValue.HasValue ? (SignalConditionsLevel?)levelValue.Value : null;
      }

      // A null level passes a null int on to SetInt instead of a default enum value.
      set { this.SetInt(SignalConditionTags.Level, value == null ? (int?)null : (int)value.Value); }
    }

    /// <summary>
    /// Each float property uses the same string key in its getter and setter; both must change
    /// together or reads miss what was written.
    /// </summary>
    public double? WindowLength
    {
      get { return this.GetFloat("windowLength"); }
      set { this.SetFloat("windowLength", value); }
    }

    public double? InitialSlopeLess
    {
      get { return this.GetFloat("initialSlopeLess"); }
      set { this.SetFloat("initialSlopeLess", value); }
    }

    public double? SlopeLess
    {
      get { return this.GetFloat("slopeLess"); }
      set { this.SetFloat("slopeLess", value); }
    }

    public double? StdDevLess
    {
      get { return this.GetFloat("stdDevLess"); }
      set { this.SetFloat("stdDevLess", value); }
    }

    public double? MaxWaitDuration
    {
      get { return this.GetFloat("maxWaitDuration"); }
      set { this.SetFloat("maxWaitDuration", value); }
    }
  }
}
