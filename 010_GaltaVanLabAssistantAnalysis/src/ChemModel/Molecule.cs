namespace GaltaVan.LabAssistant.Analysis.ChemModel {
	/// <summary>
	/// A molecule as a reaction text gives it: its counted atoms in the order written, its
	/// charge, and whether it is a virtual (marked '*') state.
	/// </summary>
	public class Molecule {
		public CountedAtom[] countedAtoms = new CountedAtom[0];
		public int charge;
		public bool isVirtual;
	}
}
