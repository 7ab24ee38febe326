// The accessories' tests (tests/Accessories) drive the pump units, which are internal to the
// library, as the server devices do; the accessory box's stand-in (stubs/Instruments/AccessoryBox)
// puts its instruments on the emulated box's stream bus, as the emulated pump is put there.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GaltaVan.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AccessoryBox")]
