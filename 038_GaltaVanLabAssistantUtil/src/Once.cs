namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Is used to spawn once-only objects, that allows a BeginInvoke only once.
	/// This might be helpful when multiple subscriptions
	/// is attached to event, but there is only a need to respond once,
	/// but you still wants to minimize the number of EvenHandler, procceses and so on
	/// that must be constructed.
	/// </summary>
	public class Once
	{	
		private bool hasHappened = false;

		public bool FirstTime
		{
			get 
			{
				// The lock makes the check and the set one step, so only one caller ever gets
				// true.
				lock(this)
				{
					if(hasHappened)
					{
						return false;
					}
					else
					{
						hasHappened = true;
						return true;
					}
				}
			}
		}

	}
}
