/*
 * Pairs a device interface with an internal id so that a using block drops the interface reference
 * when it ends; Release and Dispose both clear it, and calling them again does nothing further.
 */
using System;

namespace GaltaVan.LabAssistant.Devices
{

    public sealed class DeviceInterfaceLock : IDisposable
    {
        DeviceInterface devInterface;
        string internalId;

        public DeviceInterfaceLock(DeviceInterface devInterface, string internalId)
        {
            this.devInterface = devInterface;
            this.internalId = internalId;
        }

        public void Release()
        {
            if (devInterface != null)
            {
                devInterface = null;
            }
        }
        #region IDisposable Members

        public void setDescription(string description)
        {
        }

        void IDisposable.Dispose()
        {
            this.Release();
        }

        #endregion
    }
}
