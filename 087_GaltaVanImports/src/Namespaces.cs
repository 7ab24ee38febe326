// The parts import these namespaces (using directives) but use none of their classes; the
// declarations let those using directives compile. GaltaVan.Graphics and GaltaVan.Application are
// not declared: in the one library assembly they would hide System.Drawing.Graphics and
// System.Windows.Forms.Application from all GaltaVan code.
namespace GaltaVan.Actions
{
}
namespace GaltaVan.ApplicationHost
{
}
namespace GaltaVan.BusinessUI
{
}
namespace GaltaVan.Calorimetry
{
}
namespace GaltaVan.Combined
{
}
namespace GaltaVan.Combined.Analysis
{
}
namespace GaltaVan.Combined.Data
{
}
namespace GaltaVan.Comm
{
}
namespace GaltaVan.Comm.Impl
{
}
namespace GaltaVan.Communication
{
}
namespace GaltaVan.Communication.Lightweight
{
}
namespace GaltaVan.Communication.NamedPipes
{
}
namespace GaltaVan.Communication.Rpc
{
}
namespace GaltaVan.Computational
{
}
namespace GaltaVan.Computational.Integration
{
}
namespace GaltaVan.ComputerSystems.Devices
{
}
namespace GaltaVan.Contexts
{
}
namespace GaltaVan.DataAnalysis
{
}
namespace GaltaVan.DataSetTypes
{
}
namespace GaltaVan.DataStructures
{
}
namespace GaltaVan.Devices
{
}
namespace GaltaVan.Devices.Thermostat
{
}
namespace GaltaVan.Dialogs
{
}
namespace GaltaVan.ErrorHandling
{
}
namespace GaltaVan.EventHandling
{
}
namespace GaltaVan.Events
{
}
namespace GaltaVan.ExcelComp
{
}
namespace GaltaVan.Exceptions
{
}
namespace GaltaVan.FileSystem
{
}
namespace GaltaVan.Flow
{
}
namespace GaltaVan.Forms
{
}
namespace GaltaVan.GUICore
{
}
namespace GaltaVan.Geometry
{
}
namespace GaltaVan.Geometry.Geom2D
{
}
namespace GaltaVan.GraphRes
{
}
namespace GaltaVan.GraphRes.Common
{
}
namespace GaltaVan.Gui
{
}
namespace GaltaVan.ISIGui
{
}
namespace GaltaVan.IThermostat
{
}
namespace GaltaVan.Impl
{
}
namespace GaltaVan.InstrumentInterfaces.Core
{
}
namespace GaltaVan.Linq
{
}
namespace GaltaVan.Marshalling
{
}
namespace GaltaVan.Messages
{
}
namespace GaltaVan.Operators
{
}
namespace GaltaVan.Parse
{
}
namespace GaltaVan.Plugins
{
}
namespace GaltaVan.Print
{
}
namespace GaltaVan.RCom
{
}
namespace GaltaVan.RMI
{
}
namespace GaltaVan.RMI.Transactions
{
}
namespace GaltaVan.RefTools
{
}
namespace GaltaVan.Reflection
{
}
namespace GaltaVan.RemObjects.Binary
{
}
namespace GaltaVan.RemoteExec
{
}
namespace GaltaVan.RemoteExec.Impl
{
}
namespace GaltaVan.Reports
{
}
namespace GaltaVan.Results
{
}
namespace GaltaVan.Results.Db
{
}
namespace GaltaVan.Results.Db.Results
{
}
namespace GaltaVan.Rtc
{
}
namespace GaltaVan.RunSequences
{
}
namespace GaltaVan.Runtime
{
}
namespace GaltaVan.Scripting
{
}
namespace GaltaVan.Services
{
}
namespace GaltaVan.Services.Scripting
{
}
namespace GaltaVan.Signals
{
}
namespace GaltaVan.SimObjects
{
}
namespace GaltaVan.Statistics
{
}
namespace GaltaVan.StreamsAlt
{
}
namespace GaltaVan.Triggers
{
}
namespace GaltaVan.Utility
{
}
namespace GaltaVan.Win32
{
}
namespace GaltaVan.WinForms
{
}
namespace GaltaVan.Wrappers
{
}
