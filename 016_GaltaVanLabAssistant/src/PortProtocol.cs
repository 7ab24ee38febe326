/*
 * Declares a five-member enum numbered 0 to 4 in order.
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
        public enum PortProtocol
        {
            /// <summary>
            /// None is value 0, which an unassigned field of this type holds.
            /// </summary>
            None,
            RS485,
            AccBox,
            SCPI,
            Autodetect
        }

    }
}
