namespace GaltaVan.Util
{
	/// <summary>Handles a change of a reader/writer lock's state.</summary>
	public delegate void LockStateEventHandler(object sender, LockStateEventArgs e);
}
