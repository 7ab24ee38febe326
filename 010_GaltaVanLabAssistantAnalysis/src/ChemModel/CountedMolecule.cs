namespace GaltaVan.LabAssistant.Analysis.ChemModel {
/** A datastructure storing a count of molecules and a molecule. */
public class CountedMolecule {

  public Count count;
  public Molecule molecule;

/** Create a CountedMolecule from a count and a molecule. */
  public CountedMolecule(Count count, Molecule molecule) {
    this.count = count;
    this.molecule = molecule;
  }

/** Create a CountedMolecule from an integer count and a molecule. */
  public CountedMolecule(int count, Molecule molecule) : this(new IntegerCount(count), molecule) { }
}
}
