namespace GaltaVan.UI
{
	/// <summary>An MDI child that is told when it stops (or starts) being the active child of its main window.</summary>
	public interface IMDIListener
	{
		void onMDIActivate();
		void onMDIDeactivate();
	}
}
