// The thermometers' client add-on builds as an assembly of its own (all add-ons share one class
// name); it registers the library's internal device caches of this part.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ThermometersClientAddOn")]
