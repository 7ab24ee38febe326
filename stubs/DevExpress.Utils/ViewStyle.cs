// Stand-in for DevExpress.Utils.ViewStyle / ViewStyleEx: the named cell styles of older grids and editors
// (font, colours, alignment), kept by name in a ViewStyleCollection and copied onto grid cells.
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DevExpress.Utils
{
    public class ViewStyle
    {
        /// <summary>
        /// This stub drops parentName, tag and the bool arguments, so a style never takes values
        /// from a parent style.
        /// </summary>
        public ViewStyle(string name, string parentName, Font font, string tag, StyleOptions options,
            bool b1, bool b2, bool b3, HorzAlignment hAlignment, VertAlignment vAlignment, Image image,
            Color backColor, Color foreColor)
        {
            Name = name; Font = font; Options = options;
            HAlignment = hAlignment; VAlignment = vAlignment; Image = image;
            BackColor = backColor; ForeColor = foreColor;
        }

        protected ViewStyle(string name) { Name = name; }

        public string Name { get; private set; }
        public Font Font { get; set; }
        public StyleOptions Options { get; set; }
        public HorzAlignment HAlignment { get; set; }
        public VertAlignment VAlignment { get; set; }
        public Image Image { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
    }

    /// <summary>
    /// Every constructor here also drops gradientMode, so no style keeps a gradient direction.
    /// </summary>
    public class ViewStyleEx : ViewStyle
    {
        public ViewStyleEx(string name, string parentName, string tag, StyleOptions options, bool b1, bool b2, bool b3,
            HorzAlignment hAlignment, VertAlignment vAlignment, Image image, Color backColor, Color foreColor,
            Color backColor2, LinearGradientMode gradientMode)
            : base(name, parentName, null, tag, options, b1, b2, b3, hAlignment, vAlignment, image, backColor, foreColor)
        {
            BackColor2 = backColor2;
        }

        public ViewStyleEx(string name, string parentName, Color backColor, Color foreColor, Color backColor2,
            LinearGradientMode gradientMode)
            : base(name)
        {
            Options = StyleOptions.StyleEnabled | StyleOptions.UseBackColor | StyleOptions.UseForeColor;
            BackColor = backColor; ForeColor = foreColor; BackColor2 = backColor2;
        }

        public ViewStyleEx(string name, string parentName, Font font, StyleOptions options, Color backColor,
            Color foreColor, Color backColor2, LinearGradientMode gradientMode)
            : base(name)
        {
            Font = font; Options = options; BackColor = backColor; ForeColor = foreColor; BackColor2 = backColor2;
        }

        public Color BackColor2 { get; set; }
    }

    /// <summary>Named styles of a control.</summary>
    public class ViewStyleCollection
    {
        private readonly Hashtable styles = new Hashtable();

        public ViewStyle this[string name] { get { return (ViewStyle)styles[name]; } }

        public void AddReplace(string name, ViewStyle style)
        {
            styles[name] = style;
        }
    }
}
