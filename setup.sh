#!/usr/bin/env bash
# Setup: writes the registry settings and the data folders that the suite's programs read, after the
# build (README, "Starting the suite"). Mono keeps the registry in files: HKEY_LOCAL_MACHINE under
# /etc/mono/registry (so run this as root), HKEY_CURRENT_USER under ~/.mono/registry. Running it
# again writes the same values again.
#
# Each area of the suite has its block below; a line there is one of:
#   reg HIVE 'KEY' NAME VALUE [TYPE]   a value; HIVE is HKLM or HKCU, TYPE string (the default),
#                                      dword, or multi (a comma-separated list of strings)
#   addon NAME Server|Client FILE      an add-on assembly (FILE relative to the project root) that
#                                      the server or the client loads at start
#   folder PATH                        a data folder that must exist
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
# The machine-wide data folder: Mono's common application data folder, as the programs find it.
data=/usr/share/GaltaVan/LabAssistant
lab='Software\GaltaVan\LabAssistant'

list=$(mktemp)
trap 'rm -f "$list"' EXIT
reg() { printf '%s\t%s\t%s\t%s\t%s\n' "$1" "$2" "$3" "$4" "${5:-string}" >> "$list"; }
addon() { reg HKLM "$lab\\AddOns\\$1" "$2" "$root/$3"; }
folder() { mkdir -p "$1"; }

# --- core: folders, the server's settings, this machine's network settings ---
folder "$data/Router/Devices"
# The emulated multi-calorimeters' configuration, as the EmulatorLauncher installs it (a
# configuration that is there already is kept).
cp -n "$root/Application data/Emulation/MiniCalConfig.dat" "$data/Router/"
reg HKLM "$lab\\Folders" CommonApplicationData "$data"
# The program's own data that ships with it (the emulation's configuration, templates, ...).
reg HKLM "$lab\\Folders" InternalApplicationData "$root/Application data"
# The server's RS485 bus is the emulated one (the mock bus with emulated instruments).
reg HKLM "$lab\\Router" RpcPorts e
# The server's security server (users, rights, audit trail) is the one on this machine.
reg HKLM "$lab\\UserManagerConnection" DisplayName "Security server"
reg HKLM "$lab\\UserManagerConnection" Protocol TcpIp
reg HKLM "$lab\\UserManagerConnection" HostName 127.0.0.1
reg HKLM "$lab\\UserManagerConnection" RemotingPort 4712 dword
# Windows keeps the host's name here; the server reads it for its network settings.
reg HKLM 'SYSTEM\CurrentControlSet\Services\TcpIp\Parameters' Hostname "$(hostname)"
reg HKLM 'SYSTEM\CurrentControlSet\Services\TcpIp\Parameters' Domain ""

# --- devices ---
# The calorimetry server add-on (part 036): the calorimetry data set functions, run sequence actions
# and device capabilities that the server's experiments use.
addon Calorimetry Server 036_GaltaVanLabAssistantDevicesImple/bin/Debug/net48/CalorimetryServerAddOn.dll

# --- security ---
# The security server (LabAssistantSecurityService): its users, permissions and audit files, and its
# port; EnterpriseManager connects to it on this machine.
# The audit files stay beside them, where EnterpriseManager's initialization puts them too.
folder "$data/Security"
reg HKLM "$lab\\SecurityServer" SecurityFilesRoot "$data/Security"
reg HKLM "$lab\\SecurityServer" AuditFilesFolder "$data/Security"
reg HKLM "$lab\\SecurityServer" SecurityRemotingPort 4712 dword
reg HKCU "$lab\\EnterpriseManager\\SecurityServer" DisplayName "Security server"
reg HKCU "$lab\\EnterpriseManager\\SecurityServer" Protocol TcpIp
reg HKCU "$lab\\EnterpriseManager\\SecurityServer" HostName 127.0.0.1
reg HKCU "$lab\\EnterpriseManager\\SecurityServer" RemotingPort 4712 dword

# --- client ---
# The client's own settings (per user): the login dialog at start, the devices connected after login,
# no Windows login; its security server is the one on this machine; it starts no services itself.
reg HKCU "$lab\\Client" LoginAtStartup 1 dword
reg HKCU "$lab\\Client" ConnectAtLogin 1 dword
reg HKCU "$lab\\Client" UseWindowsCredentials 0 dword
reg HKCU "$lab\\Client\\UserManagerConnection" DisplayName "Security server"
reg HKCU "$lab\\Client\\UserManagerConnection" Protocol TcpIp
reg HKCU "$lab\\Client\\UserManagerConnection" HostName 127.0.0.1
reg HKCU "$lab\\Client\\UserManagerConnection" RemotingPort 4712 dword
reg HKLM "$lab" ManageServices 0 dword
# The calorimetry client add-on (part 044): the device types' windows, the experiment wizards
# (ampoule, titration, flow, non-isothermal, performance, validation, STANAG), the results viewers and
# the analysers.
addon Calorimetry Client 044_GaltaVanLabAssistant/bin/Debug/net48/CalorimetryClientAddOn.dll
# Its full menus: every experiment kind and analyser, not only the ampoule and performance ones.
reg HKLM "$lab" IncludeFullMenus 1 dword

# --- results ---
# The results database server: its SQL Server at 127.0.0.1 (the stand-in of stubs/SqlServer) with a
# SQL Server login, the folder of its files, and the security server on this machine. Its temporary
# files go to the fixed folder its code names (c:\LabAssistant data, here /LabAssistant data).
folder "$data/ResultsDb"
reg HKLM "$lab\\ResultsDb" DbHost 127.0.0.1
reg HKLM "$lab\\ResultsDb" DbDatabaseName LabAssistantResults
reg HKLM "$lab\\ResultsDb" DbIntegratedSecurity 0 dword
reg HKLM "$lab\\ResultsDb" DbUser labassistant
reg HKLM "$lab\\ResultsDb" DbPassword labassistant
reg HKLM "$lab\\ResultsDb" DbFilesRoot "$data/ResultsDb"
reg HKLM "$lab\\ResultsDb\\UserManagerConnection" DisplayName "Security server"
reg HKLM "$lab\\ResultsDb\\UserManagerConnection" Protocol TcpIp
reg HKLM "$lab\\ResultsDb\\UserManagerConnection" HostName 127.0.0.1
reg HKLM "$lab\\ResultsDb\\UserManagerConnection" RemotingPort 4712 dword
# The security server names the results database that the clients and the server use (EnterpriseManager's
# results database settings on Windows): the service at 127.0.0.1:4711, known by its id (the database's
# DbAcoId), which the service checks before it registers its permissions with the security server.
reg HKLM "$lab\\ResultsDb" DbAcoId fd671810-a891-43de-ba1d-390410a7df42
reg HKLM "$lab\\SecurityServer\\ResultsDbConnection" DisplayName "Results database"
reg HKLM "$lab\\SecurityServer\\ResultsDbConnection" ServerId fd671810-a891-43de-ba1d-390410a7df42
reg HKLM "$lab\\SecurityServer\\ResultsDbConnection" Protocol TcpIp
reg HKLM "$lab\\SecurityServer\\ResultsDbConnection" HostName 127.0.0.1
reg HKLM "$lab\\SecurityServer\\ResultsDbConnection" RemotingPort 4711 dword
folder "/LabAssistant data/Database/Temporary files"
chmod 1777 "/LabAssistant data/Database/Temporary files" "$data/ResultsDb"

# --- tam4 ---
# The TAM4 server add-on: the USB thermostat's bus, and the calorimeters and multi-calorimeters
# (part 045), which the server's emulation (the mock bus) runs.
addon Tam4 Server 045_GaltaVanLabAssistantDevicesImple/bin/Debug/net48/Tam4ServerAddOn.dll

# --- tam3 ---
# The TAM3 server add-on: the TAM3 thermostat (the emulated one on the mock bus), calorimeter and
# multi-calorimeter products.
addon Tam3 Server 026_GaltaVanLabAssistantDevicesImple/bin/Debug/net48/Tam3ServerAddOn.dll
# The TAM3 client add-on: the TAM3 thermostat, calorimeter and multi-calorimeter windows in the client.
addon Tam3 Client 001_GaltaVanLabAssistant/bin/Debug/net48/Tam3ClientAddOn.dll

# --- accessories ---
# The HP multimeters' server add-on. The serial instruments' stand-ins (stubs/Instruments/SerialInstruments)
# answer on the ports COM4 to COM7 of the server's working folder, which the server probes for SCPI
# instruments.
addon HPMultimeters Server 011_GaltaVanLabAssistantDevices/bin/Debug/net48/HPMultimetersServerAddOn.dll
# The accessory box and its units (Lund pump, mass flow, peristaltic pump), the TAM Air calorimeter
# and thermostat, and the Hart and Fluke thermometers (SCPI, on the same ports as the multimeters).
addon Accessories Server 019_GaltaVanLabAssistantDevicesImple/bin/Debug/net48/AccessoriesServerAddOn.dll
addon TAMAir Server 020_GaltaVanLabAssistantDevices/bin/Debug/net48/TAMAirServerAddOn.dll
addon Thermometers Server 017_Thermometers/bin/Debug/net48/ThermometersServerAddOn.dll
# Their client add-ons: the multimeters', TAM calorimeter's, accessories', thermometers' and TAM Air's
# forms.
addon Multimeters Client 030_Multimeters/bin/Debug/net48/MultimetersClientAddOn.dll
addon Tam Client 037_Tam/bin/Debug/net48/TamClientAddOn.dll
addon Accessories Client 041_Accessories/bin/Debug/net48/AccessoriesClientAddOn.dll
addon Thermometers Client 059_Thermometers/bin/Debug/net48/ThermometersClientAddOn.dll
addon TAMAir Client 015_GaltaVanLabAssistantDevicesImple/bin/Debug/net48/TAMAirClientAddOn.dll
reg HKLM "$lab\\Router" ScpiPorts "4,5,6,7"
# The accessory box's stand-in (stubs/Instruments/AccessoryBox, with the mass flow controller and
# the peristaltic pump) answers on COM8.
reg HKLM "$lab\\Router" AccBoxPorts 8

# --- updater ---
# None: the system updater installs the update package of its own folder (Embedded/), and its
# instrument is the watchdog stand-in on this machine (README).

SETUP_LIST="$list" csharp -e '
foreach (string line in System.IO.File.ReadAllLines(System.Environment.GetEnvironmentVariable("SETUP_LIST"))) {
  string[] f = line.Split((char)9);
  Microsoft.Win32.RegistryKey hive = f[0] == "HKCU" ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine;
  using (Microsoft.Win32.RegistryKey key = hive.CreateSubKey(f[1])) {
    if (f[4] == "dword") key.SetValue(f[2], int.Parse(f[3]));
    else if (f[4] == "multi") key.SetValue(f[2], f[3].Split((char)44));
    else key.SetValue(f[2], f[3]);
  }
}'
echo "setup: $(wc -l < "$list") registry values written"
