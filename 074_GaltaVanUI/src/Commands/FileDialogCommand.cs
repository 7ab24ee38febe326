namespace GaltaVan.UI
{
    /// <summary>
    /// The commands of a file browser's tool bar: back to the folder shown before, up to the parent
    /// folder, and a new folder. The browser carries them out as an IUICommandListener.
    /// </summary>
    public class FileDialogCommand
    {
        public static readonly UICommand BACK = new UICommand("fileDialogBack");
        public static readonly UICommand UP = new UICommand("fileDialogUp");
        public static readonly UICommand NEW_FOLDER = new UICommand("fileDialogNewFolder");

        static FileDialogCommand()
        {
            UICommandManager.addDefaultCommandData(BACK, new CommandData(BACK, "Back", "Back"));
            UICommandManager.addDefaultCommandData(UP, new CommandData(UP, "Up", "Up One Level"));
            UICommandManager.addDefaultCommandData(NEW_FOLDER, new CommandData(NEW_FOLDER, "New Folder", "Create New Folder"));
        }
    }
}
