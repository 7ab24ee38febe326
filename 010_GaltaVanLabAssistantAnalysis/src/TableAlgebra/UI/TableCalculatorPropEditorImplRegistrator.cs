/*
 * Runs the registration of the settings editor factory and four property controls on the first
 * call only; a lock and static flag make later or concurrent calls return without registering
 * again.
 */
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	public class TableCalculatorPropEditorImplRegistrator
	{
		public static void RegisterImplementations()
		{
			lock (s_syncRoot)
			{
				if (s_hasRegistered)
					return;

				// The flag is set before the Register calls, so if one of them throws, later calls
				// still return early and do not retry.
				s_hasRegistered = true;

				CalcTableSettingsEditorFactory.Register();

				LinearComboPropertiesControl.Register();
				LineOffsetPropertiesControl.Register();
				ExpOffsetPropertiesControl.Register();
				CoordShiftPropertiesControl.Register();
			}
		}

		private static readonly object s_syncRoot = new object();
		private static bool s_hasRegistered = false;
	}
}
