// The TAM Air server add-on builds as an assembly of its own (all add-ons share one class name);
// it registers device types with the library's internal CompoWay bus manager of this part.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TAMAirServerAddOn")]
