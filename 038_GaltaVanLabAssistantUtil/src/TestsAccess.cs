// This part's own tests (Dynamics/Test, HugeHistory/SectorTest) build in the test project and use
// the part's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GaltaVan.Tests")]
