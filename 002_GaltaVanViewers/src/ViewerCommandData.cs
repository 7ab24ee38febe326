/*
 * Holds a CommandSet and an IUICommandListener fixed at construction; there are no setters, and
 * the getters return both as given.
 */
using GaltaVan.UI;

namespace GaltaVan.Viewers
{
	public class ViewerCommandData
	{
		private CommandSet commandSet;
		private IUICommandListener commandListener;

		public ViewerCommandData( CommandSet commandSet, IUICommandListener commandListener )
		{
			this.commandSet = commandSet;
			this.commandListener = commandListener;
		}
		public CommandSet getCommandSet()
		{
			return commandSet;
		}
		public IUICommandListener getCommandListener()
		{
			return commandListener;
		}
	}
}
