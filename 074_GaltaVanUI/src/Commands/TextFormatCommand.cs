using System.Globalization;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>
    /// The commands of text formatting: the face name (chosen in a <see cref="FaceNameEdit"/>), the font size
    /// in points (a combo box of sizes that also takes a typed size), and bold, italic and underline,
    /// which toggle. The text that has the focus carries them out as an IUICommandListener.
    /// </summary>
    public class TextFormatCommand
    {
        public static readonly UICommand FACE_NAME = new UICommand("textFormatFaceName");
        public static readonly UICommand FONT_SIZE = new UICommand("textFormatFontSize");
        public static readonly UICommand BOLD = new UICommand("textFormatBold");
        public static readonly UICommand ITALIC = new UICommand("textFormatItalic");
        public static readonly UICommand UNDERLINE = new UICommand("textFormatUnderline");

        private static readonly string[] fontSizes = new string[] {
            "8", "9", "10", "11", "12", "14", "16", "18", "20", "22", "24", "26", "28", "36", "48", "72" };

        static TextFormatCommand()
        {
            UICommandManager.addDefaultCommandData(FACE_NAME,
                new FaceNameCommandData(FACE_NAME, "Font"));
            UICommandManager.addDefaultCommandData(FONT_SIZE,
                new ComboBoxCommandData(FONT_SIZE, fontSizes, "10", "Font Size", new FontSizeEditor(), 45, 0));
            UICommandManager.addDefaultCommandData(BOLD, new CommandData(BOLD, "Bold", "Bold"));
            UICommandManager.addDefaultCommandData(ITALIC, new CommandData(ITALIC, "Italic", "Italic"));
            UICommandManager.addDefaultCommandData(UNDERLINE, new CommandData(UNDERLINE, "Underline", "Underline"));
        }

        /// <summary>Shows the face name command in a FaceNameEdit, whose chosen font the listeners read.</summary>
        private sealed class FaceNameCommandData : ComboBoxCommandData
        {
            internal FaceNameCommandData(UICommand command, string toolTipText)
                : base(command, new object[0], null, toolTipText, null, 140, 0)
            {
            }

            protected internal override ComboBox CreateComboBox()
            {
                return new FaceNameEdit();
            }
        }

        /// <summary>Takes a typed size, a positive number of points, as the text of the sizes ("10.5").</summary>
        private sealed class FontSizeEditor : IItemsEditor
        {
            public object parseString(string str)
            {
                double size;
                if (!double.TryParse((str ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out size) || size <= 0)
                    return null;
                return size.ToString("0.#", CultureInfo.InvariantCulture);
            }

            public bool filterChar(char ch)
            {
                return char.IsDigit(ch) || ch == '.' || ch == ',';
            }
        }
    }
}
