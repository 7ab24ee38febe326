/*
 * Declares a three-member enum with no explicit numbers, so Reckless, OpenMayHang and
 * WriteToBufferMayHang take the values 0, 1 and 2.
 */
using GaltaVan.Rpc;
using GaltaVan.Diagnostics;
using System.Data.SqlClient;
using GaltaVan.Util.Generator;
using GaltaVan.LabAssistant.Devices.Emulation;
using NullableClasses;
using GaltaVan.Util;
using Microsoft.SqlServer.Server;
using System.Transactions;
using System.Security.Principal;

namespace GaltaVan.LabAssistant
{
    namespace Server
    {
        public enum ComCaution
        {
            /// <summary>
            /// As value 0, this is what an unassigned field of this type holds.
            /// </summary>
            Reckless,
            OpenMayHang,
            WriteToBufferMayHang
        }

    }
}
