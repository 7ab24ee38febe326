/*
 * Static-only class: the private constructor blocks instances, and `RegisterFactory` takes a
 * factory type.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
  public sealed class DeviceActionManager
  {
    public static void RegisterFactory(Type factoryType)
    {
    }

    private DeviceActionManager()
    {
    }
  }
}
