namespace GaltaVan.UI
{
    /// <summary>
    /// A command of the user interface, known by its id. Menus, tool bars and context menus show
    /// it through its <see cref="CommandData"/>; an <see cref="IUICommandListener"/> enables, checks
    /// and runs it. Every command registers itself with <see cref="UICommandManager"/> under its id.
    /// </summary>
    public class UICommand
    {
        public static readonly UICommand SEPARATOR = new UICommand("separator");
        public static readonly UICommand SAVE = new UICommand("save");
        public static readonly UICommand SAVE_AS = new UICommand("saveAs");
        public static readonly UICommand PRINT = new UICommand("print");
        public static readonly UICommand EXIT = new UICommand("exit");
        public static readonly UICommand CUT = new UICommand("cut");
        public static readonly UICommand COPY = new UICommand("copy");
        public static readonly UICommand PASTE = new UICommand("paste");
        public static readonly UICommand DELETE = new UICommand("delete");
        public static readonly UICommand UNDO = new UICommand("undo");
        public static readonly UICommand REDO = new UICommand("redo");
        public static readonly UICommand CASCADE = new UICommand("cascade");
        public static readonly UICommand TILE_HORIZONTAL = new UICommand("tileHorizontal");
        public static readonly UICommand TILE_VERTICAL = new UICommand("tileVertical");
        public static readonly UICommand HELP_CONTENTS = new UICommand("helpContents");
        public static readonly UICommand ABOUT = new UICommand("about");

        private readonly string id;

        public UICommand(string id)
        {
            this.id = id;
            UICommandManager.registerCommand(this);
        }

        public string getId()
        {
            return id;
        }

        public override string ToString()
        {
            return id;
        }
    }
}
