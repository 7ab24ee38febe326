// Stand-in for DevExpress.Utils.AppearanceObject, AppearanceOptions and TextOptions: the colours, font
// and text layout of a control part. The editors copy them onto the Windows Forms control they wrap.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public class AppearanceObject
    {
        private Color backColor = Color.Empty, backColor2 = Color.Empty, foreColor = Color.Empty;
        private Font font;
        private readonly AppearanceOptions options = new AppearanceOptions();
        private readonly TextOptions textOptions = new TextOptions();

        /// <summary>Raised when a value changes, so that the owner applies it.</summary>
        public event EventHandler Changed;

        public AppearanceObject()
        {
            options.Changed += delegate { OnChanged(); };
            textOptions.Changed += delegate { OnChanged(); };
        }

        public Color BackColor { get { return backColor; } set { backColor = value; options.UseBackColor = true; } }
        /// <summary>
        /// Setting BackColor2 only raises Changed and sets no Use flag, and ApplyTo never copies
        /// it, so a second gradient colour has no effect on the wrapped control, unlike DevExpress,
        /// which paints the gradient with it.
        /// </summary>
        public Color BackColor2 { get { return backColor2; } set { backColor2 = value; OnChanged(); } }
        public Color ForeColor { get { return foreColor; } set { foreColor = value; options.UseForeColor = true; } }
        public Font Font { get { return font; } set { font = value; options.UseFont = true; } }
        public AppearanceOptions Options { get { return options; } }
        public TextOptions TextOptions { get { return textOptions; } }

        protected void OnChanged()
        {
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        /// <summary>Copies the used colours and font onto a control.</summary>
        public void ApplyTo(Control control)
        {
            if (options.UseBackColor && !backColor.IsEmpty) control.BackColor = backColor;
            if (options.UseForeColor && !foreColor.IsEmpty) control.ForeColor = foreColor;
            if (options.UseFont && font != null) control.Font = font;
        }

        /// <summary>The content alignment that the text options give, or the fallback where they give none.</summary>
        public ContentAlignment GetContentAlignment(ContentAlignment fallback)
        {
            if (!options.UseTextOptions) return fallback;
            int col = textOptions.HAlignment == HorzAlignment.Center ? 1 : textOptions.HAlignment == HorzAlignment.Far ? 2 : 0;
            int row = textOptions.VAlignment == VertAlignment.Center ? 1 : textOptions.VAlignment == VertAlignment.Bottom ? 2 : 0;
            if (textOptions.HAlignment == HorzAlignment.Default) col = ((int)Math.Log((int)fallback, 2)) % 4;
            if (textOptions.VAlignment == VertAlignment.Default) row = ((int)Math.Log((int)fallback, 2)) / 4;
            return (ContentAlignment)(1 << (row * 4 + col));
        }
    }

    public class AppearanceOptions
    {
        private bool useBackColor, useForeColor, useFont, useTextOptions;
        internal event EventHandler Changed;

        public bool UseBackColor { get { return useBackColor; } set { useBackColor = value; Fire(); } }
        public bool UseForeColor { get { return useForeColor; } set { useForeColor = value; Fire(); } }
        public bool UseFont { get { return useFont; } set { useFont = value; Fire(); } }
        public bool UseTextOptions { get { return useTextOptions; } set { useTextOptions = value; Fire(); } }

        private void Fire()
        {
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }

    public class TextOptions
    {
        private HorzAlignment hAlignment;
        private VertAlignment vAlignment;
        private WordWrap wordWrap;
        internal event EventHandler Changed;

        public HorzAlignment HAlignment { get { return hAlignment; } set { hAlignment = value; Fire(); } }
        public VertAlignment VAlignment { get { return vAlignment; } set { vAlignment = value; Fire(); } }
        /// <summary>
        /// WordWrap is stored and raises Changed, but nothing in this stub applies it to a
        /// control's text.
        /// </summary>
        public WordWrap WordWrap { get { return wordWrap; } set { wordWrap = value; Fire(); } }

        private void Fire()
        {
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
}
