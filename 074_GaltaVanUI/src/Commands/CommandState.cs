namespace GaltaVan.UI
{
    /// <summary>What goes with a command when it is run: the command, and for some items the value chosen.</summary>
    public class CommandState
    {
        private readonly UICommand command;

        public CommandState(UICommand command)
        {
            this.command = command;
        }

        public UICommand getCommand()
        {
            return command;
        }
    }
}
