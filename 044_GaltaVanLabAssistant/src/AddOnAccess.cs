// The calorimetry client add-on (LabAssistantClientAddOn) builds as an assembly of its own; it
// registers analysers and run sequence item editors that part 044 keeps internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CalorimetryClientAddOn")]
