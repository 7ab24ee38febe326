/*
 * Empty NUnit test fixture with only a default constructor.
 */
using NUnit.Framework;

namespace GaltaVan.LabAssistant.Util.Dynamics.Test
{
	[TestFixture]
	public class EquationCompiler_Test
	{

		public EquationCompiler_Test()
		{
		}
	}


}
