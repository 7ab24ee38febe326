using NUnit.Framework;
namespace GaltaVan.Tests { public class Smoke { [Test] public void Runs() { Assert.Pass(); } } }
