/*
 * Holds a command id with optional display data. A text or tool tip left null is looked up at read
 * time in the default CommandData that UICommandManager keeps for the same id. The command itself
 * is either given at construction or looked up by id on first request. The fluent setters change
 * this object, so a shared instance is copied with Clone before it is adjusted.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>
    /// How a command shows in a menu or tool bar: its text, tool tip, image and shortcut, and
    /// whether it is the default entry of its set. A null text or tool tip falls back to the
    /// command's default data.
    /// </summary>
    public class CommandData
    {
        private readonly string id;
        /// <summary>
        /// Not readonly, because getCommand fills it in later when the data was made from an id.
        /// </summary>
        private UICommand command;
        private string text;
        private string toolTipText;
        private string description;
        private Image image;
        private Image largeImage;
        private bool defaultCommand;
        private Keys shortcut = Keys.None;

        public CommandData(UICommand command)
            : this(command, null, null)
        {
        }

        public CommandData(UICommand command, string text)
            : this(command, text, null)
        {
        }

        public CommandData(UICommand command, string text, string toolTipText)
        {
            this.command = command;
            // The id is taken from the command, so the command must not be null.
            this.id = command.getId();
            this.text = text;
            this.toolTipText = toolTipText;
        }

        public CommandData(string id, string text, string toolTipText, string description,
            Image image, Image largeImage)
            : this(id, text, toolTipText, description, image, largeImage, false)
        {
        }

        public CommandData(string id, string text, string toolTipText, string description,
            Image image, Image largeImage, bool defaultCommand)
        {
            this.id = id;
            this.text = text;
            this.toolTipText = toolTipText;
            this.description = description;
            this.image = image;
            this.largeImage = largeImage;
            this.defaultCommand = defaultCommand;
        }

        public string getId()
        {
            return id;
        }

        /// <summary>The command of this data; found by id when the data was made from one.</summary>
        public UICommand getCommand()
        {
            if (command == null)
                command = UICommandManager.getCommand(id);
            return command;
        }

        public string Text
        {
            get
            {
                if (text != null)
                    return text;
                CommandData defaults = UICommandManager.getDefaultCommandData(id);
                // The fallback order is this object's own text, then the default data's text, then
                // the id. With id "open" and a default text "Open" this gives "Open"; with no
                // default data it gives "open". When this object is itself the default, a null
                // text goes straight to the id.
                return defaults != null && defaults != this && defaults.text != null ? defaults.text : id;
            }
        }

        public string ToolTipText
        {
            get
            {
                if (toolTipText != null)
                    return toolTipText;
                CommandData defaults = UICommandManager.getDefaultCommandData(id);
                // Unlike Text, there is no last fallback, so the result can be null.
                return defaults != null && defaults != this ? defaults.toolTipText : null;
            }
        }

        public string Description
        {
            get { return description; }
        }

        public Image Image
        {
            get { return image; }
        }

        public Image LargeImage
        {
            get { return largeImage; }
        }

        public Keys Shortcut
        {
            get { return shortcut; }
            set { shortcut = value; }
        }

        public bool IsDefaultCommand
        {
            get { return defaultCommand; }
        }

        public CommandData SetText(string text)
        {
            // Returns this so calls can be chained; setting null brings back the fallback.
            this.text = text;
            return this;
        }

        public CommandData SetToolTipText(string toolTipText)
        {
            this.toolTipText = toolTipText;
            return this;
        }

        public CommandData setDefaultCommand(bool defaultCommand)
        {
            this.defaultCommand = defaultCommand;
            return this;
        }

        /// <summary>A copy that can be changed without changing this data.</summary>
        public virtual CommandData Clone()
        {
            // MemberwiseClone copies only the fields, so the copy shares the Image objects and the
            // cached command with this one.
            return (CommandData)MemberwiseClone();
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
