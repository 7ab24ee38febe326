/*
 * Abstract functional column whose subclasses supply a boolean element for each index through a
 * protected indexer.
 */
namespace GaltaVan.DataSets {
  using GaltaVan.Util;

  public abstract class FunctionalBooleanColumn : FunctionalColumn {

    protected FunctionalBooleanColumn() {
    }

    protected FunctionalBooleanColumn(DataSet dataset) :
      base(dataset) {
    }

    protected internal abstract bool this[int index] {get;}
  }
}
