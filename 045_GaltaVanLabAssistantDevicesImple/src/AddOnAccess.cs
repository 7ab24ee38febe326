// The TAM4 server add-on builds as an assembly of its own (all add-ons share one class name); it
// starts the library's internal USB port handler of this part.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tam4ServerAddOn")]
