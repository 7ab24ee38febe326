// The TAM3 server add-on (LabAssistantServerAddOn) builds as an assembly of its own; it registers
// the pre-thermostat port handlers, which the TAM3 server keeps internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tam3ServerAddOn")]
