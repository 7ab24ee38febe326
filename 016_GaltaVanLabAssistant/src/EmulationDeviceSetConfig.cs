/*
 * Declares an enum of emulated device set layouts, numbered 0 to 3, followed by a count member.
 */
using System.Management;
using System.Data.Common;
using System.Data.SqlClient;

using GaltaVan.Remoting;
using GaltaVan.LabAssistant.Devices.Emulation;
using GaltaVan.Util.Generator;

using Microsoft.SqlServer.Server;

namespace GaltaVan.LabAssistant
{
    namespace Server
    {
        public enum EmulationDeviceSetConfig
        {
            /// <summary>
            /// The leading underscore lets a member name begin with a digit.
            /// </summary>
            _48Channel,
            _2By6Plus2,
            _SingleNano,
            _LoneThermostat,
            /// <summary>
            /// Its value, 4, equals the number of members before it.
            /// </summary>
            NumConfigs,
        }

    }
}
