/*
 * Names an atom; the formatters print this name for each counted atom.
 */
namespace GaltaVan.LabAssistant.Analysis.ChemModel {
	public class Atom {
		public string name;
		public Atom(string name) {
			this.name = name;
		}
	}
}
