namespace GaltaVan.UI
{
	/// <summary>Shows the unit and prefix of an edit's value outside the edit (see FormattedEdit.SetUnitViewer).</summary>
	public interface IUnitViewer
	{
		void SetUnit(string unitStr);
		void SetPrefix(string prefixStr);
	}
}
