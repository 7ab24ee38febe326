// The HP multimeters' server add-on builds as an assembly of its own (all add-ons share one class
// name); it sets the library's internal SCPI port handler of this part.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("HPMultimetersServerAddOn")]
