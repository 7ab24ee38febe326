// The TAM Air server add-on builds as an assembly of its own (all add-ons share one class name);
// it registers device types with the library's internal CompoWay bus manager of this part.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TAMAirServerAddOn")]
// The accessories' tests (tests/Accessories) open the thermostat's CompoWay bus on the controller's
// stand-in as the port handler opens it on a serial port.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GaltaVan.Tests")]
