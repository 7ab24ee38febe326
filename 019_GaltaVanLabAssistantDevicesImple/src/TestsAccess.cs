// The accessories' tests (tests/Accessories) drive the pump units, which are internal to the
// library, as the server devices do.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GaltaVan.Tests")]
