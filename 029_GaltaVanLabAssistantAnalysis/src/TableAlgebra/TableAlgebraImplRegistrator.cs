/*
 * Registers six table-algebra factories once per process. The lock and static flag make repeated
 * or concurrent calls return without registering again.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
  public class TableAlgebraImplRegistrator{
    private static bool s_hasRegistered;
    private static readonly object s_syncRoot = new object();

    public static void RegisterAlgebraImplementations() {
      lock (s_syncRoot) {
        if (s_hasRegistered)
          return;
        // The flag is set before the factories run, so if one throws, later calls still return
        // early.
        s_hasRegistered = true;
        CoordShiftFactory.Register();
        LinearComboFactory.Register();
        LineOffsetFactory.Register();
        RCFilterFactory.Register();
        DifferentiatorFactory.Register();
        ExpOffsetFactory.Register();
      }
    }

  }
}
