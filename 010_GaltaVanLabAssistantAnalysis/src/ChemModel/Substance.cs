namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
	/// <summary>
	/// A substance of a model, named by its formula. Models tell substances apart by identity:
	/// ModelBuilder makes one for each molecule.
	/// </summary>
	public class Substance
	{
		public string name;

		public Substance(string name)
		{
			this.name = name;
		}
	}
}
