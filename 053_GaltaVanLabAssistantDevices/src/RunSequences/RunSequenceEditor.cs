/*
 * Shows a run sequence as a vertical stack of boxes for actions, waits, repeats and ifs, and lets
 * the user select entries, move between them with the arrow keys, add entries from a popup menu,
 * and move or copy them by dragging. Every change that affects geometry goes through
 * LayoutRunSequence, which rebuilds a tree of EntryLayout rectangles from the edited sequence;
 * painting, hit testing, scrolling and drag targeting all read that tree. While executing, the
 * SequenceCursor's index path and repeat counts give each entry an execute state, and that state
 * drives colors, read-only rules and whether a drag must copy. A second base sequence is compared
 * with the edited one position by position to mark changed entries with an edit image, or, for
 * entries already run, to put the base version back. Sequence change events trigger a new layout
 * unless a scope opened by BeginLocalChange is still open.
 */
namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    using DevExpress.Utils.DragDrop;

    using GaltaVan.UI;
    using GaltaVan.Drawing;
    using GaltaVan.LabAssistant.Devices.Properties;
    using GaltaVan.UI.RichTexts;

    public class RunSequenceEditor : ScrollControl2
    {
        /// <summary>
        /// Indexes into the per-kind fill and text color arrays. StateIndexCount sizes those
        /// arrays, so a new state needs a new index below the count and matching entries in
        /// InitColors.
        /// </summary>
        const int StateIndexNormal = 0;
        const int StateIndexSelected = 1;
        const int StateIndexActive = 2;
        const int StateIndexReadOnly = 3;
        const int StateIndexCount = 4;

        /// <summary>
        /// Base sizes in unscaled units. The properties below multiply them by scaleX or scaleY,
        /// which start at 1 and are not reassigned in this class, so scaled and base values are
        /// equal here.
        /// </summary>
        const float BaseRepeatLineWidth = 2f;
        const float BaseTopMargin = 4f;
        const float BaseHorizontalMargin = 4f;
        const float BaseVerticalEntryGap = 4f;

        const float BasePositionArrowWidth = 20f;

        /// <summary>
        /// Shared edit marker, loaded once in the static constructor and drawn at the top left of
        /// every entry whose id is in m_modifiedEntries.
        /// </summary>
        static readonly Bitmap EditImage;

        float scaleX = 1f;
        float scaleY = 1f;

        float RepeatLineWidth => BaseRepeatLineWidth * scaleY;

        /// <summary>
        /// One rich text renderer reused for every line of item text. Each draw sets RtfText,
        /// DefaultTextColor and LayoutRectangle first, so settings from the previous line never
        /// carry over.
        /// </summary>
        SimpleRichText richText = new GaltaVan.UI.RichTexts.SimpleRichText();

        /// <summary>
        /// Indent of a container's child column and the strip where its loop arrow is drawn. The
        /// setter reruns layout so a new width takes effect at once.
        /// </summary>
        float repeatLineGutterWidth = 20f;
        [DefaultValue(20)]
        float RepeatLineGutterWidth
        {
            get => repeatLineGutterWidth;
            set
            {
                repeatLineGutterWidth = value;
                LayoutRunSequence();
            }
        }
        float repeatLineGutterHeight = 20f;
        [DefaultValue(20)]
        float RepeatLineGutterHeight
        {
            get => repeatLineGutterHeight;
            set
            {
                repeatLineGutterHeight = value;
                LayoutRunSequence();
            }
        }

        float TopMargin => BaseTopMargin * scaleY;
        float HorizontalMargin => BaseHorizontalMargin * scaleX;
        float VerticalEntryGap => BaseVerticalEntryGap * scaleY;

        float PositionArrowWidth => BasePositionArrowWidth * scaleX;

        /// <summary>
        /// m_focusedEntry is where keyboard navigation starts. After a Ctrl-click or Shift-arrow
        /// removes it from the selection it stays focused, so focus and selection can differ.
        /// </summary>
        SequenceEntry m_focusedEntry;
        /// <summary>
        /// Entry under the mouse pointer. DrawEntry paints hoverBrush over it and over every
        /// container that holds it.
        /// </summary>
        SequenceEntry hoverEntry;

        float textVerticalMargin = 2f;
        [DefaultValue(2)]
        float TextVerticalMargin
        {
            get => textVerticalMargin;
            set
            {
                textVerticalMargin = value;
                LayoutRunSequence();
            }
        }
        float textHorizontalMargin = 2f;
        [DefaultValue(2)]
        float TextHorizontalMargin
        {
            get => textHorizontalMargin;
            set
            {
                textHorizontalMargin = value;
                LayoutRunSequence();
            }
        }
        float entryBorderWidth = 1f;
        [DefaultValue(1)]
        float EntryBorderWidth
        {
            get => entryBorderWidth;
            set
            {
                entryBorderWidth = value;
                LayoutRunSequence();
            }
        }

        HybridFont boldFont;
        HybridFont stdFont;

        Pen stdEntryBorderPen;
        Pen stdHoverEntryBorderPen;

        HybridPen repeatLinePen;
        HybridSolidBrush repeatArrowBrush;

        HybridPen endActiveLinePen;
        HybridSolidBrush endActiveArrowBrush;

        /// <summary>
        /// Mostly transparent overlay (alpha 10) laid over the normal fill, so hovering tints the
        /// box without hiding its colors.
        /// </summary>
        Brush hoverBrush = new SolidBrush(Color.FromArgb(10, 64, 64, 192));

        bool readOnly;
        /// <summary>
        /// Re-entry guard for UpdateModifiedEntries. That method can replace entries in the edited
        /// sequence; if this raises SequenceChanged, the nested call returns at once instead of
        /// clearing and rebuilding the set partway through.
        /// </summary>
        bool m_updatingModifiedEntries;
        public event EventHandler SelectionChanged;
        public event CancelEventHandler SelectionChanging;
        public event EventHandler SequenceCursorChanged;
        public event EventHandler RunSequenceChanged;

        /// <summary>
        /// Selected and active fills run as a vertical gradient from the system color to a lighter
        /// shade of it.
        /// </summary>
        FillColor stdSelectionColors = new FillColor(SystemColors.Highlight, ControlPaint.Light(SystemColors.Highlight));
        FillColor stdActiveColors = new FillColor(SystemColors.Info, ControlPaint.Light(SystemColors.Info));

        /// <summary>
        /// Color tables per entry kind, indexed by the StateIndex constants and filled by
        /// InitColors. DrawEntry picks the table from the entry's type and the index from its
        /// EntryState.
        /// </summary>
        FillColor[] actionEntryFillColors = new FillColor[StateIndexCount];
        FillColor[] eventEntryFillColors = new FillColor[StateIndexCount];
        FillColor[] repeatEntryFillColors = new FillColor[StateIndexCount];
        Color[] actionEntryTextColors = new Color[StateIndexCount];
        Color[] eventEntryTextColors = new Color[StateIndexCount];
        Color[] repeatEntryTextColors = new Color[StateIndexCount];

        /// <summary>
        /// Kept in the order the user selected entries, not in sequence order.
        /// GetConsecutiveSelection sorts a copy when order matters.
        /// </summary>
        List<SequenceEntry> m_selectedEntries = new List<SequenceEntry>();

        /// <summary>
        /// Stays zero until UpdateFont runs. LayoutRunSequence does nothing while it is zero, so no
        /// layout exists before the handle is created or a font is applied.
        /// </summary>
        float fontHeight = 0f;
        int comboBoxHeight;

        /// <summary>
        /// m_runSequence is the sequence that is edited and laid out. m_baseSequence is only
        /// compared with it. m_modifiedEntries is used as a set of the ids of differing entries;
        /// its values are always true.
        /// </summary>
        RunSequence m_runSequence;
        RunSequence m_baseSequence;
        Dictionary<Guid, bool> m_modifiedEntries = new Dictionary<Guid, bool> ();

        /// <summary>
        /// Execute states need both fields: with m_isExecuting false or no cursor, every entry
        /// reports None and nothing is active.
        /// </summary>
        bool m_isExecuting;
        SequenceCursor m_cursor;

        /// <summary>
        /// Root node with a null entry, rebuilt by every successful LayoutRunSequence. It stays
        /// null until the first layout, and OnPaint, hit testing and GetContentsSize check for
        /// that.
        /// </summary>
        EntryLayout rootEntryLayout;

        /// <summary>
        /// How many BeginLocalChange scopes are open. While it is above zero,
        /// runSequence_SequenceChanged skips layout and selection checks.
        /// </summary>
        int m_localChangeCount;

        /// <summary>
        /// ExclusiveSelected contains the Selected bit, so a test for Selected also matches an
        /// exclusive selection. ReadOnly and ContainerReadOnly shift to 0x20 and 0x40, so no two
        /// flags share a bit.
        /// </summary>
        [Flags]
        private enum EntryState
        {
            Normal = 0,
            Selected = 0x01,
            ExclusiveSelected = 0x2 | Selected,
            Active = 0x8,
            ReadOnly = 0x10 << 1,
            ContainerReadOnly = 0x10 << 2,
        }

        enum MouseState
        {
            None = 0,
            Hover = 1,
            Pressed = 2,
            Pulled = 3
        }

        /// <summary>
        /// Turns press, move and release into a drag-drop operation. OnPaint draws its current
        /// insert position as the drop line.
        /// </summary>
        private EntryDragManager m_dragManager;

        /// <summary>
        /// Magenta pixels in the edit bitmap are made transparent once, and all instances share the
        /// result.
        /// </summary>
        static RunSequenceEditor()
        {
            EditImage = Resources.bmEdit;
            EditImage.MakeTransparent(Color.Magenta);
        }

        /// <summary>
        /// Designer constructor. Adding the control to the container means disposing the container
        /// also disposes this editor.
        /// </summary>
        public RunSequenceEditor( System.ComponentModel.IContainer container )
        {
            container.Add( this );
            this.InitializeComponent( );
            this.Init( );
        }

        public RunSequenceEditor( )
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
            this.InitializeComponent( );

            this.Init( );
        }

        /// <summary>
        /// ScrollContents is turned off, so scrolling does not move painted pixels; drawing and hit
        /// testing instead offset every layout rectangle by DisplayOrigin. Pens are built here from
        /// the border width as it is now, so a later EntryBorderWidth change does not change the
        /// pens.
        /// </summary>
        private void Init( )
        {
            this.AllowDrop = true;
            base.ScrollContents = false;

            this.InitPens( );
            this.InitColors( );

            m_dragManager = new EntryDragManager( this );

            // Double buffering together with AllPaintingInWmPaint stops background erase flicker.
            // ResizeRedraw repaints the whole control on resize, which matters because layout
            // widths follow the client width.
            this.SetStyle(
                ControlStyles.ResizeRedraw |
                ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.DoubleBuffer, true );

            this.BackColor = SystemColors.Window;

            // A throwaway ComboBox is created only to read the default combo box height. The using
            // block disposes it at once.
            using ( ComboBox tmpCombo = new ComboBox( ) )
            {
                comboBoxHeight = tmpCombo.Height;
            }
        }

        #region Windows Form Designer support for Init()

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion

        #region Get/Setters

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Needed to ensure that anchor/dock works for child controls.
                cp.ExStyle |= 0x200;
                return cp;
            }
        }

        /// <summary>
        /// The contents width is the client width, so there is never horizontal scrolling. The
        /// height is the layout bottom plus one font line of slack, rounded by adding 0.5 before
        /// truncating: a bottom of 180.3 with fontHeight 15 gives 195.8, which becomes 195.
        /// </summary>
        protected override Size GetContentsSize(Rectangle clientRect)
        {
            if (this.rootEntryLayout != null)
                return new Size(clientRect.Width,
                    (int)(this.rootEntryLayout.rect.Bottom + fontHeight + 0.5f));

            else
                return base.GetContentsSize(clientRect);
        }

        /// <summary>
        /// The rich text default font is updated on every call. The bold and standard HybridFonts
        /// are rebuilt, and layout rerun, only when the font height changes. Layout also needs
        /// fontHeight to be nonzero, which first happens here.
        /// </summary>
        void UpdateFont()
        {
            this.richText.DefaultFont = this.Font;

            var newHeight = this.Font.GetHeight();

            if(newHeight != this.fontHeight)
            {
                this.fontHeight = newHeight;

                // The old fonts are disposed before new ones replace them, so each font change
                // releases the previous pair.
                if (this.boldFont != null)
                    this.boldFont.Dispose();

                if (this.stdFont != null)
                    this.stdFont.Dispose();

                this.boldFont = new HybridFont(this.Font.FontFamily, this.Font.Size,
                    this.Font.Style | FontStyle.Bold, this.Font.Unit);

                this.stdFont = new HybridFont(this.Font.FontFamily, this.Font.Size,
                    this.Font.Style, this.Font.Unit);

                this.LayoutRunSequence();
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            this.UpdateFont();
        }

        protected override void OnParentFontChanged(EventArgs e)
        {
            base.OnParentFontChanged(e);

            this.UpdateFont();
        }

        /// <summary>
        /// Font events can fire before a handle exists. Running UpdateFont here makes sure
        /// fontHeight is set, and the first layout built, once the control can paint.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            this.UpdateFont();
        }

        protected virtual void OnSelectionChanging(CancelEventArgs e)
        {
            if (SelectionChanging != null)
                SelectionChanging(this, e);
        }

        protected virtual void OnSelectionChanged(EventArgs e)
        {
            if (SelectionChanged != null)
                SelectionChanged(this, e);
        }

        protected virtual void OnSequenceCursorChanged(EventArgs e)
        {
            if (SequenceCursorChanged != null)
                SequenceCursorChanged(this, e);
        }

        protected virtual void OnRunSequenceChanged(EventArgs e)
        {
            if (this.RunSequenceChanged != null)
                RunSequenceChanged(this, e);
        }

        /// <summary>
        /// Makes entry the only selected entry and the focused one; null clears both.
        /// SelectionChanging is not raised. Only a real change raises SelectionChanged and reruns
        /// layout, and the layout is needed because an exclusively selected editable repeat gets an
        /// extra add-new row.
        /// </summary>
        internal void SetSelection(SequenceEntry entry)
        {
            bool doInvalidate = false;

            if(entry != null)
            {
                if (m_focusedEntry != entry)
                {
                    this.m_focusedEntry = entry;
                    doInvalidate = true;
                }
                if (this.m_selectedEntries.Count != 1 || !this.m_selectedEntries.Contains(entry))
                {
                    this.m_selectedEntries.Clear();
                    this.m_selectedEntries.Add(entry);
                    doInvalidate = true;
                }
            }
            else
            {
                if (m_focusedEntry != null )
                {
                    this.m_focusedEntry = null;
                    doInvalidate = true;
                }
                if ( this.m_selectedEntries.Count != 0 )
                {
                    this.m_selectedEntries.Clear( );
                    doInvalidate = true;
                }

            }

            if(doInvalidate)
            {
                this.OnSelectionChanged(EventArgs.Empty);

                this.LayoutRunSequence( );
                this.Invalidate();
            }
        }

        /// <summary>
        /// Works out the vertical span of all selected boxes in content coordinates. If the top is
        /// above the view it scrolls up to the top. Otherwise it checks whether the bottom, plus
        /// two font lines of room, falls below the view.
        /// </summary>
        void ShowSelection()
        {
            if(this.m_selectedEntries.Count == 0)
                return;

            // Find highest and lowest position.
            float lo = float.MaxValue;
            float hi = float.MinValue;
            foreach (SequenceEntry item in m_selectedEntries)
            {
                RectangleF entryRect = this.GetEntryBounds(item);
                lo = Math.Min(entryRect.Top, lo);
                hi = Math.Max(entryRect.Bottom, hi);
            }

            if(lo < this.DisplayOrigin.Y)
            {
                this.ScrollTo(0, (int)lo);
            }
            else  // Find out if bottom must be scrolled
            {
                // Example: hi 500, fontHeight 15 and client height 300 give 500 + 30 - 300 = 230.
                // With DisplayOrigin.Y at 100 the view scrolls to 230; at 250 it stays where it
                // is.
                hi += 2 * this.fontHeight;
                hi -= this.ClientRectangle.Height;
                if(hi > this.DisplayOrigin.Y)
                {
                    this.ScrollTo(0, (int)hi);
                }
            }
        }

        /// <summary>
        /// Adds the entry to the selection or removes it, and always moves focus to it. Unlike
        /// SetSelection it only repaints without a new layout, so a repeat's add-new row, which
        /// depends on exclusive selection, appears or goes away only at the next layout.
        /// </summary>
        void ToggleSelection(SequenceEntry entry)
        {
            if (entry == null)
                return;

            if ( this.m_selectedEntries.Contains( entry ) )
                this.m_selectedEntries.Remove( entry );
            else
                this.m_selectedEntries.Add( entry );

            this.m_focusedEntry = entry;

            OnSelectionChanged( EventArgs.Empty );

            this.Invalidate( );
        }

        public bool IsSelected(SequenceEntry entry)
        {
            return m_selectedEntries.Contains( entry );
        }

        public bool IsExclusivelySelected(SequenceEntry entry)
        {
            return ( m_selectedEntries.Count == 1 && m_selectedEntries.Contains(entry ) );
        }

        /// <summary>
        /// Builds the index path from the top level down to the entry. It climbs through parents
        /// while they are conditional containers, and returns null unless the last parent reached
        /// is the edited sequence. Example: child 1 of a repeat at top-level index 2 gives [2, 1].
        /// </summary>
        int[] RetrieveEntryPositions(SequenceEntry entry)
        {
            List<int> ls = new List<int>();
            ISequenceEntryContainer container = entry.Parent;
            while(container != null)
            {
                int index = container.Entries.IndexOf(entry);
                ls.Add(index);
                if(container is SequenceConditionalContainerEntry)
                {
                    entry = (SequenceEntry)container;
                    container = entry.Parent;
                }
                else
                {
                    break;
                }

            }
            if(container != m_runSequence)
                return null;

            ls.Reverse();
            return ls.ToArray();
        }

        /// <summary>
        /// Same climb as RetrieveEntryPositions, but it collects the entries themselves. After the
        /// reverse, element i is the entry or container at level i, so it lines up with the
        /// position path.
        /// </summary>
        SequenceEntry[] RetrieveEntryHierarchy(SequenceEntry entry)
        {
            List<SequenceEntry> ls = new List<SequenceEntry>();
            ls.Add(entry);
            ISequenceEntryContainer container = entry.Parent;
            while(container != null)
            {
                if(container is SequenceConditionalContainerEntry)
                {
                    entry = (SequenceEntry)container;
                    ls.Add(entry);
                    container = entry.Parent;
                }
                else
                {
                    break;
                }

            }
            if(container != m_runSequence)
                return null;

            ls.Reverse();
            return ls.ToArray();
        }

        /// <summary>
        /// Returns null unless the container lies on the cursor path. The loop counts one level per
        /// enclosing container plus one for the sequence, so the index equals the length of the
        /// entry's position path: a top-level repeat reads repeatCounts[1], and a repeat nested one
        /// level deep reads repeatCounts[2].
        /// </summary>
        int? GetRepeatCount(SequenceConditionalContainerEntry entry)
        {
            if(!IsActive(entry))
                return null;

            var repeatCounts = m_cursor.GetRepeatCounts();
            int index = 0;
            // Count how many levels there are.
            for(var container = entry.Parent ;
                container != null ;
                container = ((container as SequenceConditionalContainerEntry) as SequenceEntry)?.Parent )
            {
                index++;
                if(!(container is SequenceConditionalContainerEntry))
                    break;
            }

            return repeatCounts[index];
        }

        /// <summary>
        /// An entry is active when its position path is a prefix of the cursor path, that is, the
        /// current entry itself or any container around it. Example: with the cursor at [2, 1, 0],
        /// entries [2] and [2, 1] are active and [1] is not. A finished cursor makes nothing
        /// active.
        /// </summary>
        public bool IsActive(SequenceEntry entry)
        {
            if(!this.m_isExecuting || this.m_cursor == null || m_cursor.EndReached )
                return false;

            int[] entryPositions = this.RetrieveEntryPositions(entry);
            if(entryPositions != null)
            {
                int[] cursorPositions = this.m_cursor.GetPositions();
                if(entryPositions.Length > cursorPositions.Length)
                {
                    return false;
                }
                else
                {
                    for(int i = 0; i < entryPositions.Length; i++)
                    {
                        if(entryPositions[i] != cursorPositions[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the entry path with the cursor path level by level. An earlier index means
        /// Executed, or ReadOnly if a container was passed on the way down. A later index means
        /// None, or ReadOnly once any level so far has a repeat count above zero. Example with
        /// cursor [1, 0] and counts [0, 0]: [0] is Executed, [1] is ReadOnly because it is shorter,
        /// [1, 0] is Read because it sits inside a container, and [2] is None.
        /// </summary>
        public SequenceEntryExecuteState GetEntryExecuteState(SequenceEntry entry)
        {
            if(!this.m_isExecuting || this.m_cursor == null)
                return SequenceEntryExecuteState.None;

            int[] entryPositions = this.RetrieveEntryPositions(entry);
            SequenceEntry[] hierarchy = this.RetrieveEntryHierarchy(entry);
            if(entryPositions != null)
            {
                int[] cursorPositions = this.m_cursor.GetPositions();
                int[] repeatCounts = this.m_cursor.GetRepeatCounts( );
                bool inWhileEntry = false;
                bool inRepeat = false;

                // The repeat count for a level is checked before that level's indices are
                // compared, so a running repeat at this level already turns a later sibling into
                // ReadOnly.
                for(int i = 0; i < cursorPositions.Length && i < entryPositions.Length; i++)
                {
                    int entryPos = entryPositions[i];
                    if (repeatCounts[i] > 0)
                        inRepeat = true;

                    if(entryPos < cursorPositions[i])
                    {
                        if(!inWhileEntry)
                            return SequenceEntryExecuteState.Executed;
                        else
                            return SequenceEntryExecuteState.ReadOnly;
                    }
                    else if(entryPos > cursorPositions[i])
                    {
                        if (!inRepeat)
                            return SequenceEntryExecuteState.None;
                        else
                            return SequenceEntryExecuteState.ReadOnly;
                    }
                    // hierarchy and entryPositions come from the same climb, so hierarchy is not
                    // null here and hierarchy[i] is the entry at level i.
                    SequenceConditionalContainerEntry containerEntry = 
                        hierarchy[i] as SequenceConditionalContainerEntry;
                    if(containerEntry != null)
                        inWhileEntry = true;
                }

                // A full match of equal length is the cursor's own entry. A shorter entry path is
                // a container around the cursor; a longer one lies below a cursor that sits on one
                // of its containers.
                if(cursorPositions.Length == entryPositions.Length)
                {
                    if(this.m_cursor.EndReached)
                        return SequenceEntryExecuteState.None;

                    if(!inWhileEntry)
                        return SequenceEntryExecuteState.Execute;
                    else
                        return SequenceEntryExecuteState.Read;
                }
                else if(entryPositions.Length < cursorPositions.Length)
                {
                    return SequenceEntryExecuteState.ReadOnly;
                }
                else
                {
                    return SequenceEntryExecuteState.None;
                }
            }

            return SequenceEntryExecuteState.None;

        }

        /// <summary>
        /// Read-only for editing. The editor-wide flag wins. An entry at the cursor is locked
        /// unless it allows edits while active, and an executed entry is always locked. The Read,
        /// ReadOnly and None execute states do not lock an entry here.
        /// </summary>
        public bool IsEntryReadOnly(SequenceEntry entry)
        {
            SequenceEntryExecuteState state = this.GetEntryExecuteState(entry);
            return this.IsEntryReadOnly(state, entry.AllowEditWhileActive);
        }

        bool IsEntryReadOnly(
            SequenceEntryExecuteState executeState, bool allowEditWhileActive)
        {
            if(IsReadOnly)
                return true;

            if(executeState == SequenceEntryExecuteState.Execute)
                return !allowEditWhileActive;
            else if(executeState == SequenceEntryExecuteState.Executed)
                return true;

            return false;
        }

        /// <summary>
        /// Children may be added, removed or dropped into a container only when the container
        /// itself has not run, is not running and is not locked by a repeat. A null container is
        /// refused.
        /// </summary>
        public bool AllowModifyEntries(SequenceConditionalContainerEntry entry)
        {
            if(entry == null)
                return false;

            SequenceEntryExecuteState execState = this.GetEntryExecuteState(entry);

            return execState == SequenceEntryExecuteState.None;
        }

        public bool IsExecuting
        {
            get { return m_isExecuting; }
            set
            {
                if(m_isExecuting != value)
                {
                    m_isExecuting = value;
                    this.LayoutRunSequence();
                }
            }
        }

        /// <summary>
        /// A new cursor changes execute states, so modified entries are worked out again before
        /// layout, because that step can put base versions back into the sequence. Listeners are
        /// told last.
        /// </summary>
        public SequenceCursor SequenceCursor
        {
            get { return m_cursor; }
            set
            {
                if(!object.Equals(m_cursor, value))
                {
                    m_cursor = value;
                    UpdateModifiedEntries();
                    LayoutRunSequence();

                    OnSequenceCursorChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Layout depends on this flag, because the top-level add-new row and repeat add-new rows
        /// appear only when editing is allowed.
        /// </summary>
        public bool IsReadOnly
        {
            get { return readOnly; }
            set
            {
                if(readOnly != value)
                {
                    readOnly = value;
                    LayoutRunSequence();
                }
            }
        }

        /// <summary>
        /// Combines execute state, cursor position and selection into drawing flags. Any container
        /// that is not in the None state also gets ContainerReadOnly, which locks its child list
        /// for drops and add-new rows. Exclusive selection is tested first so that a single
        /// selection carries the stronger flag.
        /// </summary>
        EntryState GetEntryState(SequenceEntry entry)
        {
            SequenceEntryExecuteState executeState = GetEntryExecuteState(entry);

            EntryState state = EntryState.Normal;
            if (IsActive(entry))
                state |= EntryState.Active;

            if (IsEntryReadOnly(executeState, entry.AllowEditWhileActive ) )
                state |= EntryState.ReadOnly;

            if(entry is SequenceConditionalContainerEntry &&
                executeState != SequenceEntryExecuteState.None)
                state |= EntryState.ContainerReadOnly;

            if (IsExclusivelySelected(entry))
                state |= EntryState.ExclusiveSelected;
            else if (IsSelected(entry))
                state |= EntryState.Selected;

            return state;
        }

        /// <summary>
        /// Fills the color tables. Read-only text is drawn in ControlDark for every kind. Repeat
        /// and if containers keep their normal fill when active, and their selected fill is a
        /// lighter gradient of the highlight color than the one used by actions and waits.
        /// </summary>
        void InitColors()
        {
            Color windowTextColor = SystemColors.WindowText;
            Color highlightTextColor = SystemColors.HighlightText;
            Color lightGrayTextColor = SystemColors.ControlDark;

            actionEntryFillColors[StateIndexNormal] = new FillColor(SystemColors.Window);
            actionEntryFillColors[StateIndexSelected] = stdSelectionColors;
            actionEntryFillColors[StateIndexActive] = stdActiveColors;
            actionEntryFillColors[StateIndexReadOnly] = new FillColor(SystemColors.Window);

            actionEntryTextColors[StateIndexNormal] = windowTextColor;
            actionEntryTextColors[StateIndexSelected] = highlightTextColor;
            actionEntryTextColors[StateIndexActive] = windowTextColor;
            actionEntryTextColors[StateIndexReadOnly] = lightGrayTextColor;

            FillColor controlFillColors = new FillColor( SystemColors.Control, SystemColors.ControlLight);

            eventEntryFillColors[StateIndexNormal] = controlFillColors;
            eventEntryFillColors[StateIndexSelected] = stdSelectionColors;
            eventEntryFillColors[StateIndexActive] = stdActiveColors;
            eventEntryFillColors[StateIndexReadOnly] = controlFillColors;

            eventEntryTextColors[StateIndexNormal] = windowTextColor;
            eventEntryTextColors[StateIndexSelected] = highlightTextColor;
            eventEntryTextColors[StateIndexActive] = windowTextColor;
            eventEntryTextColors[StateIndexReadOnly] = lightGrayTextColor;

            FillColor normalColors =
                new FillColor(SystemColors.ControlLight, SystemColors.ControlLight);
            FillColor selectedColors =
                new FillColor(ControlPaint.Light(SystemColors.Highlight), ControlPaint.LightLight(SystemColors.Highlight));

            repeatEntryFillColors[StateIndexNormal] = normalColors;
            repeatEntryFillColors[StateIndexSelected] = selectedColors;
            repeatEntryFillColors[StateIndexActive] = normalColors;
            repeatEntryFillColors[StateIndexReadOnly] = normalColors;

            repeatEntryTextColors[StateIndexNormal] = windowTextColor;
            repeatEntryTextColors[StateIndexSelected] = highlightTextColor;
            repeatEntryTextColors[StateIndexActive] = windowTextColor;
            repeatEntryTextColors[StateIndexReadOnly] = lightGrayTextColor;
        }

        /// <summary>
        /// Repeat loop lines and the running position arrows use WindowText. The Control-colored
        /// pens draw the arrows after the cursor has reached the end.
        /// </summary>
        void InitPens()
        {
            stdEntryBorderPen = new Pen(SystemColors.WindowText, entryBorderWidth);
            stdHoverEntryBorderPen = new Pen(SystemColors.WindowText, entryBorderWidth * 2);

            repeatLinePen = new HybridPen(SystemColors.WindowText, RepeatLineWidth);
            repeatArrowBrush = new HybridSolidBrush(SystemColors.WindowText);

            endActiveLinePen = new HybridPen(SystemColors.Control, RepeatLineWidth);
            endActiveArrowBrush = new HybridSolidBrush(SystemColors.Control);
        }

        /// <summary>
        /// Moves the SequenceChanged subscription from the old sequence to the new one. The order
        /// matters: modified entries first, then layout, then selection checks against the new
        /// entries, then the change event. With a null sequence, ValidateSelection removes every
        /// selected entry because nothing can be found.
        /// </summary>
        public RunSequence EditSequence
        {
            get { return m_runSequence; }
            set
            {
                if(value != m_runSequence)
                {
                    if(m_runSequence != null)
                    {
                        m_runSequence.SequenceChanged -= runSequence_SequenceChanged;
                    }

                    m_runSequence = value;

                    if(m_runSequence != null)
                    {
                        m_runSequence.SequenceChanged += runSequence_SequenceChanged;
                    }

                    this.UpdateModifiedEntries();

                    this.LayoutRunSequence();
                    this.ValidateSelection();

                    this.OnRunSequenceChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Same subscription swap as EditSequence. A base sequence change only alters markers and
        /// possible restores, and it raises no event of its own.
        /// </summary>
        public RunSequence BaseSequence
        {
            get { return m_baseSequence; }
            set
            {
                if(this.m_baseSequence != value)
                {
                    if(m_baseSequence != null)
                    {
                        m_baseSequence.SequenceChanged -= baseSequence_SequenceChanged;
                    }

                    m_baseSequence = value;

                    if(m_baseSequence != null)
                    {
                        m_baseSequence.SequenceChanged += baseSequence_SequenceChanged;
                    }

                    this.UpdateModifiedEntries();

                    this.LayoutRunSequence();
                    this.ValidateSelection();

                }
            }
        }

        /// <summary>
        /// Returns a copy in selection order, so callers can keep it while the selection changes.
        /// </summary>
        public SequenceEntry[] GetSelection()
        {
            return this.m_selectedEntries.ToArray();
        }

        /// <summary>
        /// Returns the selection sorted in sequence order only if every entry has the same parent
        /// and their indices form one unbroken run, checked with highest + 1 == lowest + count.
        /// Example: indices 3, 5 and 4 give 6 == 3 + 3, which is consecutive; indices 3 and 5 give
        /// 6 != 5, so the result is an empty array, never null.
        /// </summary>
        public SequenceEntry[] GetConsecutiveSelection()
        {
            if(this.m_selectedEntries.Count > 0)
            {
                ISequenceEntryContainer container = null;
                int lowest = -1;
                int highest = -1;
                bool allSelectedInSameParent = true;
                foreach(SequenceEntry entry in this.m_selectedEntries)
                {
                    if(container == null)
                    {
                        container = entry.Parent;
                        lowest = container.Entries.IndexOf(entry);
                        highest = lowest;
                    }
                    else if(allSelectedInSameParent && container == entry.Parent)
                    {
                        int index = container.Entries.IndexOf(entry);
                        if(index < lowest)
                            lowest = index;

                        if(index > highest)
                            highest = index;
                    }
                    else
                        allSelectedInSameParent = false;
                }

                if(allSelectedInSameParent && highest + 1 == lowest + this.m_selectedEntries.Count)
                {
                    SequenceEntry[] entries = this.m_selectedEntries.ToArray();
                    SequenceEntryCollection parentEntries = entries[0].Parent.Entries;
                    Array.Sort(entries, delegate(SequenceEntry x, SequenceEntry y)
                    {
                        return parentEntries.IndexOf(x).CompareTo(parentEntries.IndexOf(y));
                    });

                    return entries;
                }
            }

            return new SequenceEntry[0];

        }

        /// <summary>
        /// Brings the selection back in line with the current sequence by looking each selected
        /// entry up by EntryId. It walks backwards so that RemoveAt does not shift entries not yet
        /// checked. m_focusedEntry is not updated here.
        /// </summary>
        void ValidateSelection()
        {
            bool selectionChanged = false;
            // Traverse list backwards while removing items
            int index = m_selectedEntries.Count;
            while(--index >= 0)
            {
                SequenceEntry selectedEntry = m_selectedEntries[index];
                SequenceEntry foundEntry = m_runSequence?.Entries.FindEntryById(selectedEntry.EntryId, true);
                if(foundEntry == null)
                {
                    // The entry could not be found. Remove it.
                    m_selectedEntries.RemoveAt(index);
                    selectionChanged = true;
                }
                else if(foundEntry != selectedEntry)
                {
                    // The selected entry instance is not in the sequence. Replace it with the one in the sequence. 
                    m_selectedEntries[index] = foundEntry;
                    selectionChanged = true;
                }
            }

            if(selectionChanged)
                this.OnSelectionChanged(EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Disposing the token ends the scope, so a using block around BeginLocalChange keeps the
        /// count balanced even if the body throws.
        /// </summary>
        internal class LocalChangeToken : IDisposable
        {
            RunSequenceEditor m_owner;
            internal LocalChangeToken(RunSequenceEditor owner)
            {
                m_owner = owner;
            }

            public void Dispose()
            {
                m_owner.EndLocalChange();
            }
        }

        /// <summary>
        /// Opens a scope in which SequenceChanged from the edited sequence still refreshes modified
        /// entries and repaints, but skips layout and selection checks. Scopes nest through the
        /// counter.
        /// </summary>
        internal LocalChangeToken BeginLocalChange()
        {
            m_localChangeCount++;
            return new LocalChangeToken(this);
        }

        /// <summary>
        /// Throws instead of letting the count go below zero when scopes are ended more often than
        /// they were begun.
        /// </summary>
        internal void EndLocalChange()
        {
            if(m_localChangeCount == 0)
                throw new InvalidOperationException("Mismatched BeginLocalChange/EndLocalChange calls.");

            m_localChangeCount--;
        }

        bool IsStateReadOnly(EntryState state)
        {
            return readOnly || ( state & EntryState.ReadOnly ) != 0;
        }

        /// <summary>
        /// Recursive search through a container's nested child lists that does not count the
        /// container itself. It returns false for non-containers and for a null entry, which keeps
        /// DrawEntry safe when nothing is hovered.
        /// </summary>
        bool ContainsEntry(SequenceEntry containerEntry, SequenceEntry entry)
        {
            SequenceConditionalContainerEntry scc =
                containerEntry as SequenceConditionalContainerEntry;

            if(scc != null)
            {
                SequenceEntryCollection entries = scc.Entries;
                for(int i = 0; i < entries.Count; i++)
                {
                    if(entries[i] == entry)
                        return true;

                    if(ContainsEntry(entries[i], entry))
                        return true;
                }
            }

            return false;
        }

        internal bool CanSetOrDeleteEntry(SequenceEntry entry)
        {
            return this.GetEntryExecuteState(entry) == SequenceEntryExecuteState.None;
        }

        /// <summary>
        /// Box height is two borders, two text margins and one font line per item, with at least
        /// one line so "&lt;No action defined&gt;" fits. Example: border 1, margin 2, fontHeight 15
        /// and 3 items give 2 + 4 + 45 = 51.
        /// </summary>
        EntryLayout LayoutAction(ActionsEntry actionsEntry, float x, float y, float width, EntryState state)
        {
            float height = 2 * this.entryBorderWidth + 2 * textVerticalMargin;
            int itemCount = actionsEntry.Items.Count;
            if(itemCount == 0)
                itemCount++;

            height += itemCount * this.fontHeight;

            RectangleF rect = new RectangleF(x, y, width, height);

            return new EntryLayout(actionsEntry, rect);
        }

        /// <summary>
        /// Adds the two borders in two steps but reaches the same total as LayoutAction, so wait
        /// and action boxes with equal item counts are equally tall.
        /// </summary>
        EntryLayout LayoutEventMonitorCollection(SequenceConditionsEntry conditionsEntry, float x, float y, float width, EntryState state)
        {
            float height = this.entryBorderWidth + 2 * textVerticalMargin;
            int itemCount = conditionsEntry.Items.Count;
            if(itemCount == 0)
                itemCount++;

            height += itemCount * this.fontHeight + this.entryBorderWidth;

            RectangleF rect = new RectangleF(x, y, width, height);

            return new EntryLayout(conditionsEntry, rect);
        }

        /// <summary>
        /// Height of a box with one text line, used for add-new rows and for the blank row a repeat
        /// reserves. Example: border 1, margin 2, fontHeight 15 give 2 * 3 + 15 = 21.
        /// </summary>
        float StandardEntryHeight
        {
            get { return 2 * (this.entryBorderWidth + this.textVerticalMargin) + fontHeight; }
        }

        /// <summary>
        /// Stacks a header (one border, two margins, one line per condition with at least one, and
        /// one more margin), then the child list indented by the gutter and narrowed by gutter plus
        /// horizontal margin, then reserved space, a border and a gap. Example: 1 condition and two
        /// 21-high actions give a header of 1 + 4 + 15 + 2 = 22, a list of 46, a reserved 25 for a
        /// repeat, and 22 + 46 + 25 + 1 + 4 = 98 in all.
        /// </summary>
        EntryLayout LayoutRepeat(SequenceConditionalContainerEntry repeatEntry, float x, float y, float width, EntryState state)
        {
            EntryLayout repeatLayout = new EntryLayout(repeatEntry, System.Drawing.RectangleF.Empty);
            float height = this.entryBorderWidth + 2 * textVerticalMargin;
            int itemCount = repeatEntry.Conditions.Count;
            if(itemCount == 0)
                itemCount = 1;

            float addNewHeight = 0;
            // Only an editable, unlocked container that is the one selected entry shows an add-new
            // row in its list. Otherwise a repeat reserves one blank standard row plus a gap for
            // its loop arrow, and an if reserves nothing.
            if(!IsStateReadOnly(state) && (state & EntryState.ContainerReadOnly) == 0 &&
                (state & EntryState.ExclusiveSelected ) == EntryState.ExclusiveSelected )
            {
                repeatLayout.includeAddNewEntry = true;
            }
            else if(repeatEntry is SequenceRepeatEntry)
            {
                addNewHeight = this.StandardEntryHeight + this.VerticalEntryGap;
            }

            height += itemCount * fontHeight + this.textVerticalMargin;
            float actualWidth = width - this.repeatLineGutterWidth - this.HorizontalMargin;

            RectangleF listRect = LayoutActionList(repeatEntry.Entries, repeatLayout,
                x + this.repeatLineGutterWidth, y + height, actualWidth);
            height += listRect.Height + addNewHeight + entryBorderWidth + this.VerticalEntryGap;

            repeatLayout.rect = new RectangleF(x, y, width, height);
            repeatLayout.contentsRect = listRect;

            return repeatLayout;
        }

        /// <summary>
        /// Places entries one below another with VerticalEntryGap between them and adds each layout
        /// as a child of parentEntry. The trailing gap is removed unless an add-new row follows,
        /// which sits right after the last gap. The returned rectangle covers only the list, and an
        /// empty list without an add-new row has zero height.
        /// </summary>
        RectangleF LayoutActionList(SequenceEntryCollection layoutAl, EntryLayout parentEntry, float x, float y, float width)
        {
            float curY = y;
            for(int i = 0; i < layoutAl.Count; i++)
            {
                SequenceEntry entry = layoutAl[i];

                EntryLayout itemLayout;

                // Entry state is read during layout because it decides whether a repeat gets an
                // add-new row. That is why changes to selection, execution or read-only status
                // must be followed by a new layout.
                EntryState state = GetEntryState(entry);

                if(entry is ActionsEntry)
                {
                    itemLayout = LayoutAction((ActionsEntry)entry, x, curY, width, state);
                }
                else if(entry is SequenceConditionsEntry)
                {
                    itemLayout = LayoutEventMonitorCollection((SequenceConditionsEntry)entry, x, curY, width, state);
                }
                else if(entry is SequenceConditionalContainerEntry)
                {
                    itemLayout = LayoutRepeat((SequenceConditionalContainerEntry)entry, x, curY, width, state);
                }
                else
                {
                    throw new InvalidOperationException("Invalid entry in ActionList");
                }

                parentEntry.AddChild(itemLayout);

                curY += itemLayout.rect.Height + this.VerticalEntryGap;


            }

            // The placeholder entry keeps a reference to this collection, so choosing from the
            // add-new menu later appends to the right list, top-level or nested.
            if(parentEntry.includeAddNewEntry)
            {
                float newEntryHeight = 2 * (this.entryBorderWidth + this.textVerticalMargin);
                newEntryHeight += this.fontHeight;

                RectangleF newRect = new RectangleF(x, curY, width, newEntryHeight);
                parentEntry.AddChild(new EntryLayout(new NewActionListEntry(layoutAl), newRect));
                curY += newRect.Height;
            }
            else if(layoutAl.Count > 0)
            {
                curY -= this.VerticalEntryGap;
            }
            
            return new RectangleF(x, y, width, curY - y); // Don't include end margins
        }

        /// <summary>
        /// Does nothing until a font height and a sequence exist. Otherwise it rebuilds the layout
        /// tree from the client width, updates the scroll range and repaints everything.
        /// </summary>
        void LayoutRunSequence()
        {
            if(this.fontHeight == 0f || this.m_runSequence == null)
                return;

            var rect = this.ClientRectangle;
            RectangleF bounds = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
           
            // Top & left margins
            bounds.Y += this.TopMargin;
            bounds.X += this.HorizontalMargin;
            bounds.Width -= this.HorizontalMargin * 2;

            rootEntryLayout = new EntryLayout(null, bounds);

            rootEntryLayout.includeAddNewEntry = !IsReadOnly;

            // While executing, the list moves right by one arrow width and shrinks by two, leaving
            // room on both sides for the position arrows DrawActiveArrows draws from the client
            // edges.
            if(this.m_isExecuting)
            {
                bounds.X += PositionArrowWidth;
                bounds.Width -= this.PositionArrowWidth * 2;
            }

            // The root rectangle is replaced by the list rectangle, so its Bottom is the end of
            // the last entry or add-new row. GetContentsSize and the drop hit tests rely on that.
            rootEntryLayout.rect = LayoutActionList(m_runSequence.Entries, rootEntryLayout, bounds.X, bounds.Y, bounds.Width);

            this.AdjustScrollbars( );
            this.Invalidate();
        }

        /// <summary>
        /// A gradient brush is made only when the two colors differ; otherwise a solid brush is
        /// used. Either one is disposed right after the fill.
        /// </summary>
        void FillRectangle(Graphics g, Color startColor, Color endColor, RectangleF rect)
        {
            Brush brush;
            if(startColor != endColor)
            {
                brush = new LinearGradientBrush(rect, startColor, endColor, LinearGradientMode.Vertical);
            }
            else
            {
                brush = new SolidBrush(startColor);
            }
            g.FillRectangle(brush, rect);
            brush.Dispose();
        }

        /// <summary>
        /// For text, read-only comes before selected, which comes before active. For fill, selected
        /// comes first, so a selected read-only entry gets the selection fill with grey text.
        /// </summary>
        int GetTextColorIndexFromState(EntryState state)
        {
            if ( ( state & EntryState.ReadOnly ) != 0 )
                return StateIndexReadOnly;

            if ( ( state & EntryState.Selected ) != 0 )
                return StateIndexSelected;

            if ( ( state & EntryState.Active ) != 0 )
                return StateIndexActive;

            return StateIndexNormal;
        }

        int GetFillColorIndexFromState(EntryState state)
        {
            if(( state & EntryState.Selected ) != 0)
                return StateIndexSelected;

            if(( state & EntryState.ReadOnly ) != 0)
                return StateIndexReadOnly;

            if(( state & EntryState.Active ) != 0)
                return StateIndexActive;


            return StateIndexNormal;
        }

        /// <summary>
        /// Picks color tables and a bold title from the entry type, and turns the content-space
        /// rectangle into client space by subtracting the display origin. It then draws fill, hover
        /// overlay, border, the optional edit marker, the title, and the type-specific text to the
        /// right of the title. Children are drawn last with their own states, so they paint over
        /// the container's fill.
        /// </summary>
        void DrawEntry(Graphics g, EntryLayout entryLayout, EntryState state, PointF displayOrigin)
        {
            SequenceEntry entry = entryLayout.entry;

            bool isHovered = entryLayout.entry == this.hoverEntry || this.ContainsEntry(entry, this.hoverEntry);

            FillColor fillColors;
            Color textColor;

            int textColorIndex = GetTextColorIndexFromState(state);
            int fillColorIndex = GetFillColorIndexFromState(state);

            string typeTitle;

            if(entry is ActionsEntry)
            {
                fillColors = actionEntryFillColors[fillColorIndex];
                textColor = actionEntryTextColors[textColorIndex];

                typeTitle = "Action:";
            }
            else if(entry is SequenceConditionsEntry)
            {
                fillColors = eventEntryFillColors[fillColorIndex];
                textColor = eventEntryTextColors[textColorIndex];

                typeTitle = "Wait for:";
            }
            else if(entry is SequenceRepeatEntry)
            {
                SequenceRepeatEntry repeatEntry = (SequenceRepeatEntry)entry;

                fillColors = repeatEntryFillColors[fillColorIndex];
                textColor = repeatEntryTextColors[textColorIndex];
                // A repeat with a count, or with no conditions, gets "Repeat " followed by the
                // count text from DrawRepeatEntry; a repeat with conditions only reads "Repeat
                // while:".
                if(repeatEntry.RepeatCount != null || repeatEntry.Conditions.Count == 0)
                    typeTitle = "Repeat ";
                else
                    typeTitle = "Repeat while:";

            }
            else if(entry is SequenceIfEntry)
            {
                fillColors = repeatEntryFillColors[fillColorIndex];
                textColor = repeatEntryTextColors[textColorIndex];
                if(((SequenceIfEntry)entry).Conditions.Count == 1)
                    typeTitle = "If condition met:";
                else
                    typeTitle = "If conditions met:";
            }
            else if( entry is NewActionListEntry )
            {
                fillColors = actionEntryFillColors[fillColorIndex];
                textColor = actionEntryTextColors[textColorIndex];

                typeTitle = "[Click here to add new entry]";
            }
            else
            {
                throw new InvalidOperationException();
            }

            RectangleF rect = entryLayout.rect;
            rect.X -= displayOrigin.X;
            rect.Y -= displayOrigin.Y;

            FillRectangle(g, fillColors.start, fillColors.end, rect);
            if(isHovered)
                g.FillRectangle(hoverBrush, rect);

            g.DrawRectangle(this.stdEntryBorderPen, rect.X, rect.Y, rect.Width, rect.Height);

            float typeTitleOfs = 0;

            // The edit marker is centred vertically on the first text line, and the title moves
            // right by the marker width plus one text margin.
            if(this.m_modifiedEntries.ContainsKey(entry.EntryId))
            {
                g.DrawImage(EditImage, rect.X + this.entryBorderWidth + this.textHorizontalMargin, rect.Y + this.entryBorderWidth + this.textVerticalMargin + (this.fontHeight - EditImage.Height) / 2);

                typeTitleOfs = EditImage.Width + this.textHorizontalMargin;
            }

            using(var hg = new HybridGraphics(g, GraphicsType.Any))
            {
                RectangleF typeTextRect = new RectangleF(
                    rect.X + textHorizontalMargin + this.entryBorderWidth + typeTitleOfs,
                    rect.Y + textVerticalMargin + this.entryBorderWidth,
                    rect.Width - 2 * (textHorizontalMargin + this.entryBorderWidth) - typeTitleOfs,
                    fontHeight
                );
                using(var brush = new HybridSolidBrush(textColor))
                {
                    hg.DrawString(typeTitle, this.boldFont, brush, typeTextRect);
                    // The title is measured with a trailing space, so the text after it starts one
                    // space width to the right.
                    var typeTextWidth = hg.MeasureString(typeTitle + " ", this.boldFont).Width;
                    typeTextRect.X += typeTextWidth;
                    typeTextRect.Width -= typeTextWidth;

                    if(entry is ActionsEntry)
                    {
                        this.DrawActionsEntry(hg, (ActionsEntry)entry, textColor, typeTextRect);
                    }
                    else if(entry is SequenceConditionsEntry)
                    {
                        this.DrawConditionsEntry(hg, (SequenceConditionsEntry)entry, textColor, typeTextRect);
                    }
                    else if(entry is SequenceRepeatEntry)
                    {
                        this.DrawRepeatEntry(hg, entryLayout, rect, typeTextRect, brush, textColor, typeTextWidth);
                    }
                    else if(entry is SequenceIfEntry)
                    {
                        this.DrawIfEntry(hg, entryLayout, rect, typeTextRect, brush, textColor, typeTextWidth);
                    }
                }
            }

            foreach(EntryLayout childEntry in entryLayout.childEntries)
            {
                EntryState childState = GetEntryState(childEntry.entry);
                DrawEntry(g, childEntry, childState, displayOrigin);
            }
        }

        /// <summary>
        /// Draws a line with an arrowhead on each side of the view, pointing inward at the vertical
        /// middle of entryRect. Example: margin 4 and arrow width 20 put the left line at x 4 to 11
        /// and its 13-long head at 11 to 24. After the end is reached, the Control-colored pens are
        /// used.
        /// </summary>
        void DrawActiveArrows(HybridGraphics hg, RectangleF entryRect, bool endReached)
        {
            var clientRect = this.ClientRectangle;

            float y = entryRect.Y + entryRect.Height / 2;
            float arrowBreadth = 12;
            float arrowLength = 13;

            HybridPen linePen = endReached ? endActiveLinePen : repeatLinePen;
            HybridSolidBrush arrowBrush = endReached ? endActiveArrowBrush : repeatArrowBrush;

            // Left arrow
            var x = clientRect.Left + this.HorizontalMargin;
            var endX = x + this.PositionArrowWidth;
            hg.DrawLine(linePen, new PointF(x, y), new PointF(endX - arrowLength, y));
            DrawArrow(hg, arrowBrush,
                new RectangleF(endX - arrowLength, y - arrowBreadth / 2, arrowLength, arrowBreadth),
                ArrowDirection.Right);

            // Right arrow
            x = clientRect.Right - this.HorizontalMargin;
            endX = x - this.PositionArrowWidth;
            hg.DrawLine(linePen, new PointF(x, y), new PointF(endX + arrowLength, y));
            DrawArrow(hg, arrowBrush,
                new RectangleF(endX, y - arrowBreadth / 2, arrowLength, arrowBreadth),
                ArrowDirection.Left);
        }

        /// <summary>
        /// Each item takes one font line starting at the top of textRect. With no items the
        /// placeholder text is drawn in the same spot, matching the single line LayoutAction
        /// reserves.
        /// </summary>
        void DrawActionsEntry(HybridGraphics hg, ActionsEntry actionsEntry, Color textColor, RectangleF textRect)
        {
            RectangleF itemTextRect = textRect;
            itemTextRect.Height = fontHeight;
            if(actionsEntry.Items.Count > 0)
            {
                this.DrawItemList(hg, actionsEntry.Items, itemTextRect, textColor, null);
            }
            else
            {
                this.richText.RtfText = "<No action defined>";
                this.richText.DefaultTextColor = textColor;
                this.richText.LayoutRectangle = itemTextRect;

                this.richText.Draw(hg, itemTextRect);
            }
        }

        void DrawConditionsEntry(
            HybridGraphics hg, SequenceConditionsEntry conditionsEntry, Color textColor, RectangleF textRect)
        {

            RectangleF itemTextRect = textRect;
            itemTextRect.Height = fontHeight;
            if(conditionsEntry.Items.Count > 0)
            {
                string opText;
                // WaitUntilAllConditionsAreMet joins the condition lines with "and"; any other
                // wait type joins them with "or".
                if(conditionsEntry.WaitType == EventMonitorWaitType.WaitUntilAllConditionsAreMet)
                    opText = "and";
                else
                    opText = "or";

                this.DrawItemList(hg, conditionsEntry.Items, itemTextRect, textColor, opText);
            }
            else
            {
                this.richText.RtfText = "<No condition defined>";
                this.richText.DefaultTextColor = textColor;
                this.richText.LayoutRectangle = itemTextRect;
                this.richText.Draw(hg, itemTextRect);

            }
        }

        /// <summary>
        /// With a count set, the text is the total, or while the repeat is active the rest,
        /// RepeatCount minus the cursor's repeat count: 5 with 2 done shows "3 more times".
        /// Conditions after a count follow a bold "while:". The loop arrow starts below the first
        /// text line, because textRect keeps a height of one font line.
        /// </summary>
        void DrawRepeatEntry(HybridGraphics hg, EntryLayout entryLayout, RectangleF rect, RectangleF textRect,
			HybridBrush textBrush, Color textColor, float textWidth)
        {
            SequenceRepeatEntry repeatEntry = (SequenceRepeatEntry)entryLayout.entry;

            string repeatTextTitle;

            if(repeatEntry.RepeatCount != null)
            {
                int? repeatCount = this.GetRepeatCount(repeatEntry);
                if(repeatCount != null)
                {
                    repeatTextTitle = String.Format("{0} more times",
                        repeatEntry.RepeatCount - repeatCount);
                }
                else
                {

                    repeatTextTitle = String.Format("{0} times",
                        repeatEntry.RepeatCount.Value);
                }

                hg.DrawString(repeatTextTitle, this.stdFont, textBrush, textRect);
                textWidth = hg.MeasureString(repeatTextTitle + " ", this.stdFont).Width;
                textRect.X += textWidth;
                textRect.Width -= textWidth;

                if(repeatEntry.Conditions.Count > 0)
                {
                    repeatTextTitle = "while:";

                    hg.DrawString(repeatTextTitle, this.boldFont, textBrush, textRect);
                    textWidth = hg.MeasureString(repeatTextTitle + " ", this.boldFont).Width;
                    textRect.X += textWidth;
                    textRect.Width -= textWidth;
                }
            }

            string opText;
            if(repeatEntry.WaitType == EventMonitorWaitType.WaitUntilAllConditionsAreMet)
                opText = "and";
            else
                opText = "or";

            this.DrawItemList(hg, repeatEntry.Conditions, textRect, textColor, opText);

            PointF[] repeatPoints = CalculateRepeatPoints(rect, textRect
                , entryLayout.includeAddNewEntry);

            DrawRepeatArrow(hg, repeatPoints);
        }

        /// <summary>
        /// An if entry only lists its conditions after the title and draws no loop arrow.
        /// </summary>
        void DrawIfEntry(HybridGraphics hg, EntryLayout entryLayout, RectangleF rect, RectangleF textRect,
			HybridBrush textBrush, Color textColor, float textWidth)
        {
            SequenceIfEntry ifEntry = (SequenceIfEntry)entryLayout.entry;

            string opText;
            if(ifEntry.WaitType == EventMonitorWaitType.WaitUntilAllConditionsAreMet)
                opText = "and";
            else
                opText = "or";

            this.DrawItemList(hg, ifEntry.Conditions, textRect, textColor, opText);
        }

        /// <summary>
        /// Each item takes one line, fontHeight below the previous one. The layout rectangle is
        /// given an effectively unbounded width while drawing uses the original rectangle. From the
        /// second item on, the operator is drawn right-aligned in the strip from x 0 to the item's
        /// left edge, so it lines up under the title: "A", then "– and – B".
        /// </summary>
        void DrawItemList(HybridGraphics hg, ICollection items, RectangleF textRect, Color textColor, string opText)
        {
            RectangleF itemTextRect = textRect;
            RectangleF itemAndRect = textRect;
            itemTextRect.Width = int.MaxValue;
            bool first = true;
            foreach(IRunSequenceItem conditionItem in items)
            {
                richText.RtfText = conditionItem.RtfDescription;
                richText.DefaultTextColor = textColor;

                richText.LayoutRectangle = itemTextRect;
                richText.Draw(hg, itemAndRect);

                if(!String.IsNullOrEmpty(opText) && !first)
                {
                    richText.RtfText = "\\qr \\endash " + opText + "\\endash\\enspace ";
                    RectangleF rtRect = new RectangleF(0, itemTextRect.Y, itemTextRect.Left, itemTextRect.Height);
                    richText.LayoutRectangle = rtRect;
                    richText.Draw(hg, rtRect);
                }
                itemTextRect.Y += fontHeight;
                itemAndRect.Y += fontHeight;

                first = false;
            }
        }

        static float CalcArrowBack(float x)
        {
            return 7 * x / 12f - 1;
        }

        static float CalcArrowSize(float x)
        {
            return x / 3;
        }

        /// <summary>
        /// Fills a triangle inside rect whose point is the middle of the side in the given
        /// direction and whose base is the opposite side. Left and right arrows use the full rect
        /// height as the base, up and down arrows the full width.
        /// </summary>
        void DrawArrow(HybridGraphics hg, HybridBrush brush, RectangleF rect,
			ArrowDirection direction)
        {
            float sizeParam;
            if(direction == ArrowDirection.Left || direction == ArrowDirection.Right)
            {
                sizeParam = rect.Height;
            }
            else
            {
                sizeParam = rect.Width;
            }

            float normal = CalcArrowSize(sizeParam);
            PointF[] arrowPoly = new PointF[3];
            switch(direction)
            {
                case ArrowDirection.Left:
                    arrowPoly[0] = new PointF(rect.Right, rect.Bottom);
                    arrowPoly[1] = new PointF(rect.Left, (rect.Top + rect.Bottom) / 2);
                    arrowPoly[2] = new PointF(rect.Right, rect.Top);
                    break;
                case ArrowDirection.Right:
                    arrowPoly[0] = new PointF(rect.Left, rect.Bottom);
                    arrowPoly[1] = new PointF(rect.Right, (rect.Top + rect.Bottom) / 2);
                    arrowPoly[2] = new PointF(rect.Left, rect.Top);
                    break;
                case ArrowDirection.Up:
                    arrowPoly[0] = new PointF(rect.Left, rect.Bottom);
                    arrowPoly[1] = new PointF((rect.Left + rect.Right) / 2, rect.Top);
                    arrowPoly[2] = new PointF(rect.Right, rect.Bottom);
                    break;
                case ArrowDirection.Down:
                    arrowPoly[0] = new PointF(rect.Left, rect.Top);
                    arrowPoly[1] = new PointF((rect.Left + rect.Right) / 2, rect.Bottom);
                    arrowPoly[2] = new PointF(rect.Right, rect.Top);
                    break;
            }
            hg.FillPolygon(brush, arrowPoly);
        }

        /// <summary>
        /// Follows the orthogonal path from repeatPoints[0] to the last point. Each inner corner is
        /// cut diam before and after the corner and joined with a 90-degree arc. The last segment
        /// is lengthened by arrowSize past the final point, and an upward arrowhead is drawn whose
        /// tip is the final point. Any diagonal segment throws.
        /// </summary>
        void DrawRepeatArrow(HybridGraphics hg, PointF[] repeatPoints)
        {
            float diam = 10;
            float arrowSize = 13;
            float arrowBreadth = 12;

            PointF prevPos = repeatPoints[0];
            int index;
            for(index = 1; index < repeatPoints.Length - 1; index++)
            {
                PointF prev = prevPos;
                PointF curr = repeatPoints[index];
                PointF next = repeatPoints[index + 1];

                PointF midHorzLeft = curr;
                PointF midHorzRight = curr;
                // midHorzLeft is where the incoming segment stops, diam short of the corner along
                // its direction of travel.
                if(prev.X == curr.X)
                {
                    // Vertical line
                    if(curr.Y > prev.Y)
                    {
                        midHorzLeft.Y -= diam;
                    }
                    else
                    {
                        midHorzLeft.Y += diam;
                    }
                }
                else if(prev.Y == curr.Y)
                {
                    // Horizontal line
                    if(midHorzLeft.X > prevPos.X)
                    {
                        midHorzLeft.X -= diam;
                    }
                    else
                    {
                        midHorzLeft.X += diam;
                    }

                }
                else
                {
                    throw new InvalidOperationException("Lines must be orthogonal.");
                }

                // midHorzRight is where the outgoing segment starts, diam past the corner along
                // its direction of travel.
                if(curr.X == next.X)
                {
                    // Vertical line
                    if(next.Y < curr.Y)
                    {
                        midHorzRight.Y -= diam;
                    }
                    else
                    {
                        midHorzRight.Y += diam;
                    }

                }
                else if(curr.Y == next.Y)
                {
                    // Horizontal line
                    if(next.X < curr.X)
                    {
                        midHorzRight.X -= diam;
                    }
                    else
                    {
                        midHorzRight.X += diam;
                    }

                }
                else
                {
                    throw new InvalidOperationException("Lines must be orthogonal.");
                }

                // Horizontal
                hg.Graphics.DrawLine(this.repeatLinePen.ToPen(), prev, midHorzLeft);
                // Corner
                RectangleF arcRect;
                float startAngle;
                if(midHorzLeft.X < midHorzRight.X)
                {
                    if(midHorzLeft.Y < midHorzRight.Y)
                    {
                        arcRect = RectangleF.FromLTRB(
                            midHorzLeft.X, midHorzLeft.Y,
                            midHorzRight.X, midHorzRight.Y);
                        startAngle = 90;
                    }
                    else
                    {
                        arcRect = RectangleF.FromLTRB(
                            midHorzLeft.X, midHorzRight.Y,
                            midHorzRight.X, midHorzLeft.Y);
                        startAngle = 180;
                    }
                }
                else
                {

                    if(midHorzLeft.Y < midHorzRight.Y)
                    {
                        arcRect = RectangleF.FromLTRB(
                            midHorzRight.X - diam, midHorzLeft.Y - diam,
                            midHorzLeft.X, midHorzRight.Y);
                        startAngle = 0;
                    }
                    else
                    {
                        arcRect = RectangleF.FromLTRB(
                            midHorzRight.X, midHorzRight.Y - diam,
                            midHorzLeft.X + diam, midHorzLeft.Y);
                        startAngle = 90;
                    }
                }
                hg.Graphics.DrawArc(this.repeatLinePen.ToPen(), arcRect, startAngle, 90);

                // The next segment starts where this corner's arc ends, not at the corner point.
                prevPos = midHorzRight;
            }

            // The final segment is vertical in both shapes from CalculateRepeatPoints, so moving
            // the end point down by arrowSize leaves room for the arrowhead above it.
            PointF end = repeatPoints[repeatPoints.Length - 1];
            end.Y += arrowSize;
            hg.Graphics.DrawLine(this.repeatLinePen.ToPen(), prevPos, end);

            PointF arrowPos = end;
            this.DrawArrow(hg, this.repeatArrowBrush,
                new RectangleF(arrowPos.X - arrowBreadth / 2, arrowPos.Y - arrowSize, arrowBreadth, arrowSize), ArrowDirection.Up);
        }

        /// <summary>
        /// Builds the loop path from the bottom of the repeat back up to its header. With an
        /// add-new row, the path starts at the gutter edge level with that row's middle, goes left
        /// to the middle of the gutter, then up to the bottom of the first header line. Otherwise
        /// it starts at the bottom centre of the child list, drops into the middle of the reserved
        /// blank row, then goes left and up the same way.
        /// </summary>
        PointF[] CalculateRepeatPoints(RectangleF rect, RectangleF textRect, bool includeAddNew)
        {
            PointF[] repeatPoints;
            if(includeAddNew)
            {
                PointF newEnd = new PointF(rect.X + this.repeatLineGutterWidth,
                    rect.Bottom - this.entryBorderWidth - (this.StandardEntryHeight / 2) - this.VerticalEntryGap);
                PointF newMid = new PointF(rect.X + this.repeatLineGutterWidth / 2, newEnd.Y);
                PointF newStart = new PointF(newMid.X, textRect.Bottom);

                repeatPoints = new PointF[] { newEnd, newMid, newStart };
            }
            else
            {
                float arrowWidth = rect.Width - this.repeatLineGutterWidth - this.HorizontalMargin;
                // In the 98-high example from LayoutRepeat at y 0, end.Y = 98 - 1 - 21 - 8 = 68,
                // which is the header's 22 plus the list's 46, the bottom of the child list.
                // midEnd then lies 4 + 10.5 lower, in the middle of the reserved row.
                PointF end = new PointF(rect.X + this.repeatLineGutterWidth + arrowWidth / 2,
                    rect.Bottom - this.entryBorderWidth - this.StandardEntryHeight - 2 * this.VerticalEntryGap);
                PointF midEnd = new PointF(end.X, end.Y + this.VerticalEntryGap + this.StandardEntryHeight / 2);
                PointF midMid = new PointF(rect.X + this.repeatLineGutterWidth / 2, midEnd.Y);
                PointF midStart = new PointF(midMid.X, textRect.Bottom);

                repeatPoints = new PointF[] { end, midEnd, midMid, midStart };
            }
            return repeatPoints;
        }

        /// <summary>
        /// Modified entries are always refreshed and the control repainted. Layout and selection
        /// checks wait while a local change scope is open.
        /// </summary>
        private void runSequence_SequenceChanged(object sender, EventArgs e)
        {
            this.UpdateModifiedEntries();

            if(m_localChangeCount == 0)
            {
                this.LayoutRunSequence();
                this.ValidateSelection();
            }
            this.Invalidate();
        }

        /// <summary>
        /// Changes to the base sequence affect only markers and possible restores, not geometry, so
        /// no new layout is needed.
        /// </summary>
        private void baseSequence_SequenceChanged(object sender, EventArgs e)
        {
            this.UpdateModifiedEntries();

            this.Invalidate();
        }

        /// <summary>
        /// Starts from an empty set each time. Entries are compared only when both sequences exist
        /// and are separate objects, so comparing a sequence with itself marks nothing.
        /// </summary>
        void UpdateModifiedEntries()
        {
            if(m_updatingModifiedEntries)
                return;

            m_updatingModifiedEntries = true;
            try
            {

                m_modifiedEntries.Clear();
                if(m_runSequence != null && this.m_baseSequence != null && this.m_baseSequence != this.m_runSequence)
                    UpdateModifiedEntries(
                        m_runSequence.Entries, this.m_baseSequence.Entries);
            }
            finally
            {
                m_updatingModifiedEntries = false;
            }
        }

        /// <summary>
        /// Updates the m_modifiedEntries collection, by adding all entries in the entries collection that are modified 
        /// from the corresponding item in the baseEntries collection.
        /// </summary>
        /// <param name="entries"></param>
        /// <param name="baseEntries"></param>
        void UpdateModifiedEntries(SequenceEntryCollection entries, SequenceEntryCollection baseEntries)
        {
            // Compares by position: entry i with base entry i. With the same id and different
            // contents, a container is marked only if its own settings differ, and its children
            // are compared recursively. A different id, or a missing base entry, marks the entry.
            // Example: inserting one entry at the front gives every later position a different id,
            // so all of them are marked.
            for(int i = 0; i < entries.Count; i++)
            {
                SequenceEntry entry = entries[i];
                SequenceEntry baseEntry = null;

                SequenceConditionalContainerEntry containerEntry = entry as SequenceConditionalContainerEntry;

                bool entryModified = false;
                SequenceEntryCollection compareEntries = null;
                SequenceEntryCollection compareBaseEntries = null;

                if(baseEntries != null && i < baseEntries.Count)
                {
                    baseEntry = baseEntries[i];
                    if(entry.EntryId == baseEntry.EntryId)
                    {
                        if(!entry.ContentsEquals(baseEntry))
                        {
                            if(containerEntry != null)
                            {
                                SequenceConditionalContainerEntry baseContainer =
                                    (SequenceConditionalContainerEntry)baseEntry;

                                entryModified = !containerEntry.EqualsIgnoreEntries(baseContainer);
                                compareEntries = containerEntry.Entries;
                                compareBaseEntries = baseContainer.Entries;
                            }
                            else
                            {
                                entryModified = true;
                            }
                        }
                    }
                    else
                    {
                        entryModified = true;
                    }
                }
                else
                {
                    // A new container has no base counterpart, so its children are compared
                    // against a null base and every one of them is marked too.
                    entryModified = true;
                    if(containerEntry != null)
                    {
                        compareEntries = containerEntry.Entries;
                    }
                }

                // A changed entry that has already run, or that is running and does not allow
                // edits while active, is overwritten in the edited collection with a clone of the
                // base entry when one exists. In that case it is not marked.
                if(entryModified)
                {
                    SequenceEntryExecuteState execState = this.GetEntryExecuteState(entry);
                    if((execState == SequenceEntryExecuteState.Executed ||
                        (execState == SequenceEntryExecuteState.Execute && !entry.AllowEditWhileActive)) &&
                        baseEntry != null)
                    {
                        // Entry is in edit-while mode, restore old entry instead of showing it as modified.
                        entries[i] = baseEntry.Clone(false);
                    }
                    else
                    {
                        this.m_modifiedEntries[entry.EntryId] = true;
                    }
                }

                if(compareEntries != null)
                {
                    UpdateModifiedEntries(compareEntries, compareBaseEntries);
                }
            }
        }

        /// <summary>
        /// Nothing is painted before the first layout. Top-level boxes are drawn first; DrawEntry
        /// recurses into children. The cursor arrows and the drop line come after, so they lie on
        /// top of the boxes.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {

            Graphics g = e.Graphics;

            if(this.rootEntryLayout == null)
                return;

            Point displayOrigin = this.DisplayOrigin;
            PointF imageOrigin = new PointF(displayOrigin.X, DisplayOrigin.Y);

            foreach(EntryLayout childEntry in rootEntryLayout.childEntries)
            {
                EntryState state = this.GetEntryState(childEntry.entry);
                this.DrawEntry(g, childEntry, state, imageOrigin);
            }

            if (this.m_cursor != null)
            {
                using (var hg = new HybridGraphics(g, GraphicsType.Any))
                {
                    int[] currentPositions = this.m_cursor.GetPositions();

                    // After the end, the arrows sit in the gap below top-level entry positions[0]
                    // - 1. No arrows are drawn when that position is 0.
                    if (this.m_cursor.EndReached)
                    {
                        var lastPos = currentPositions[0];
                        if (lastPos > 0)
                        {
                            var y = this.rootEntryLayout.childEntries[lastPos - 1].rect;
                            y.Y = y.Bottom;
                            y.Height = this.VerticalEntryGap;
                            y.X -= imageOrigin.X;
                            y.Y -= imageOrigin.Y;
                            this.DrawActiveArrows(hg, y, true);
                        }
                    }
                    else
                    {
                        // Follows the cursor path down the layout tree one child index per level,
                        // so the arrows point at the current entry however deeply it is nested.
                        EntryLayout layout = this.rootEntryLayout;
                        for (int level = 0; level < currentPositions.Length; level++)
                        {
                            layout = layout.childEntries[currentPositions[level]];
                        }
                        RectangleF entryRect;
                        // Non-container layouts have an empty contentsRect and take the whole box.
                        // A container's arrow height stops at its contents top, so the arrows
                        // point at its header, not at the whole block.
                        if (layout.contentsRect.IsEmpty)
                        {
                            entryRect = layout.rect;
                        }
                        else
                        {
                            entryRect = new RectangleF(layout.rect.X, layout.rect.Y, layout.rect.Height, layout.contentsRect.Y - layout.rect.Y);
                        }


                        entryRect.X -= imageOrigin.X;
                        entryRect.Y -= imageOrigin.Y;
                        this.DrawActiveArrows(hg, entryRect, false);
                    }
                }
            }

            // The drop line sits half a gap above the child at the insert index, or half a gap
            // below the last child when inserting at the end. In an empty container it lies along
            // the bottom of the contents area.
            if (this.m_dragManager.m_currInsertPosition != null)
            {
                var pos = this.m_dragManager.m_currInsertPosition;

                float y;
                float left;
                float right;

                if (pos.m_index < pos.m_container.childEntries.Count)
                {
                    var layout = pos.m_container.childEntries[pos.m_index];

                    y = layout.rect.Top - this.VerticalEntryGap / 2;
                    left = layout.rect.Left;
                    right = layout.rect.Right;

                }
                else if (pos.m_container.childEntries.Count > 0)
                {
                    var layout = pos.m_container.childEntries[pos.m_index - 1];

                    y = layout.rect.Bottom + this.VerticalEntryGap / 2;
                    left = layout.rect.Left;
                    right = layout.rect.Right;
                }
                else
                {
                    y = pos.m_container.contentsRect.Bottom;
                    left = pos.m_container.contentsRect.Left;
                    right = pos.m_container.contentsRect.Right;
                }

                y -= imageOrigin.Y;
                left -= imageOrigin.X;
                right -= imageOrigin.X;
                g.DrawLine(SystemPens.WindowText, left, y, right, y);
            }
        }

        /// <summary>
        /// Layout widths come from the client width, so every resize needs a new layout.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            this.LayoutRunSequence();
        }

        /// <summary>
        /// Disposes the designer container and the drag manager, then clears the manager field.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                if(this.components != null)
                    this.components.Dispose( );

                if ( m_dragManager != null )
                    this.m_dragManager.Dispose( );
                m_dragManager = null;
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Depth-first search by reference through the layout tree. When the entry is missing it
        /// returns false and leaves rect unchanged, so the wrapper below yields RectangleF.Empty.
        /// </summary>
        static bool GetEntryBounds(EntryLayout baseEntryLayout, SequenceEntry entry, ref RectangleF rect)
        {
            if(entry == baseEntryLayout.entry)
            {
                rect = baseEntryLayout.rect;
                return true;
            }
            else
            {
                foreach(EntryLayout childEntry in baseEntryLayout.childEntries)
                {
                    if(GetEntryBounds(childEntry, entry, ref rect))
                        return true;
                }
            }
            return false;
        }

        RectangleF GetEntryBounds(SequenceEntry entry)
        {
            RectangleF rect = RectangleF.Empty;
            if(this.rootEntryLayout != null)
            {
                GetEntryBounds(rootEntryLayout, entry, ref rect);
            }
            return rect;
        }

        /// <summary>
        /// Same search as GetEntryBounds, but it returns the layout node, or null when the entry is
        /// not laid out.
        /// </summary>
        static EntryLayout GetEntryLayout(EntryLayout baseEntryLayout, SequenceEntry entry)
        {
            if(entry == baseEntryLayout.entry)
            {
                return baseEntryLayout;
            }
            else
            {
                foreach(EntryLayout childEntry in baseEntryLayout.childEntries)
                {
                    EntryLayout layout = GetEntryLayout(childEntry, entry);
                    if(layout != null)
                        return layout;
                }
            }
            return null;
        }

        EntryLayout GetEntryLayout(SequenceEntry entry)
        {
            if(rootEntryLayout != null)
            {
                return GetEntryLayout(this.rootEntryLayout, entry);
            }

            return null;
        }

        /// <summary>
        /// Floors the left and top and ceils the right and bottom, so the integer rectangle fully
        /// covers the float one. Example: x 10.4, y 5.6, width 20.2, height 3.1 becomes left 10,
        /// top 5, right 31, bottom 9.
        /// </summary>
        static Rectangle ToRectangle(RectangleF rect)
        {
            return Rectangle.FromLTRB(
                (int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top),
                (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom));
        }

        /// <summary>
        /// Returns the deepest layout that contains the point by testing children before settling
        /// on the parent. A point inside the root but on no entry returns the root, whose entry is
        /// null.
        /// </summary>
        static EntryLayout FindEntryAt(EntryLayout baseEntryLayout, float x, float y)
        {
            if(baseEntryLayout.rect.Contains(x, y))
            {
                foreach(EntryLayout childEntry in baseEntryLayout.childEntries)
                {
                    EntryLayout childLayout = FindEntryAt(childEntry, x, y);
                    if(childLayout != null)
                        return childLayout;
                }
                return baseEntryLayout;
            }

            return null;
        }

        /// <summary>
        /// Adds DisplayOrigin so mouse client coordinates match the content-space layout
        /// rectangles.
        /// </summary>
        EntryLayout FindEntryAt(float x, float y)
        {
            if(this.rootEntryLayout != null)
            {
                return FindEntryAt(rootEntryLayout, x + this.DisplayOrigin.X, y + this.DisplayOrigin.Y);
            }
            return null;
        }

        /// <summary>
        /// Drop target: the layout node whose children receive the drop, and an index into that
        /// node's childEntries, which can include an add-new placeholder at the end.
        /// </summary>
        class InsertPosition
        {
            internal EntryLayout m_container;
            internal int m_index;

            internal InsertPosition(EntryLayout container, int index)
            {
                this.m_container = container;
                this.m_index = index;
            }
        }

        /// <summary>
        /// For a container, points above the midpoint between its top and its contents top insert
        /// before it, and points above the midpoint between the two bottoms go inside it. For other
        /// entries the upper half inserts before them. Example: container 100–198 with contents
        /// 122–168 gives 111 and 183, so y 105 inserts before it, y 150 goes inside, and y 190 goes
        /// on to the next sibling.
        /// </summary>
        static InsertPosition FindInsertPointAt(EntryLayout baseEntryLayout, float x, float y)
        {
            for(int index = 0; index < baseEntryLayout.childEntries.Count; index++)
            {
                EntryLayout childEntry = baseEntryLayout.childEntries[index];
                if(childEntry.entry is SequenceConditionalContainerEntry)
                {
                    float top = (childEntry.contentsRect.Y + childEntry.rect.Y) / 2;
                    float bottom = (childEntry.contentsRect.Bottom + childEntry.rect.Bottom) / 2;
                    if(y < top)
                    {
                        // In upper part of container, create insert position before
                        return new InsertPosition(baseEntryLayout, index);
                    }
                    else if(y < bottom)
                    {
                        return FindInsertPointAt(childEntry, x, y);
                    }
                }
                else
                {
                    float middle = (childEntry.rect.Y + childEntry.rect.Height / 2);
                    if(y < middle)
                    {
                        // In upper part of entry, create insert position before entry
                        return new InsertPosition(baseEntryLayout, index);
                    }
                }
            }

            // Below every child's hit band but still inside this node, the drop goes at the end of
            // its list.
            if(y < baseEntryLayout.rect.Bottom)
            {
                return new InsertPosition(baseEntryLayout, baseEntryLayout.childEntries.Count);
            }

            return null;
        }

        /// <summary>
        /// Points above the list are refused. Points past every child but inside the root rectangle
        /// append at the top level.
        /// </summary>
        InsertPosition FindInsertPointAt(float x, float y)
        {
            if(this.rootEntryLayout == null)
                return null;

            if(y < rootEntryLayout.rect.Top)
                return null;

            InsertPosition insertPos = FindInsertPointAt(rootEntryLayout, x, y);
            if(insertPos == null && y < rootEntryLayout.rect.Bottom)
            {
                return new InsertPosition(rootEntryLayout, rootEntryLayout.childEntries.Count);
            }
            else
            {
                return insertPos;
            }
        }

        /// <summary>
        /// Unlike the other overload, this one counts the container itself. A root target has a
        /// null entry, so this returns false for it, which allows top-level drops.
        /// </summary>
        bool ContainsEntry(SequenceConditionalContainerEntry container, SequenceEntry entry)
        {
            if(entry == container)
                return true;

            foreach(SequenceEntry childEntry in container.Entries)
            {
                if(childEntry == entry)
                    return true;

                SequenceConditionalContainerEntry childContainer =
                    childEntry as SequenceConditionalContainerEntry;
                if(childContainer != null && ContainsEntry(childContainer, entry))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks a drop of a consecutive block. In the block's own list a copy may not land
        /// strictly inside the block, and a move is refused anywhere from its first index to one
        /// past its end. Example: for entries 2–3, a move to 2, 3 or 4 is refused and 1 or 5 is
        /// allowed; a copy is refused only at 3. Then no container may go into itself, no dragged
        /// entry may be read-only, the entry now at the insert index may not be read-only, and a
        /// target container must allow changes.
        /// </summary>
        bool ValidateInsertPosition(SequenceEntry[] sequenceEntries, InsertPosition pos, bool forCopy)
        {
            if(pos == null || sequenceEntries.Length == 0)
                return false;

            SequenceEntry firstEntry = sequenceEntries[0];
            if(firstEntry.Parent == pos.m_container.entry ||
                (firstEntry.Parent == m_runSequence && pos.m_container.entry == null))
            {
                int firstIndex = firstEntry.Parent.Entries.IndexOf(firstEntry);
                if(forCopy)
                {
                    // A copy cannot be inserted inside the copied range.
                    if(pos.m_index > firstIndex && pos.m_index < firstIndex + sequenceEntries.Length)
                        return false;
                }
                else if(pos.m_index >= firstIndex && pos.m_index <= firstIndex + sequenceEntries.Length)
                {
                    // Moving to the current position has no effect.
                    return false;
                }
            }

            foreach(SequenceEntry entry in sequenceEntries)
            {
                // An entry cannot be inserted into itself.
                if(entry is SequenceConditionalContainerEntry &&
                    ContainsEntry((SequenceConditionalContainerEntry)entry, pos.m_container.entry))
                    return false;

                if(IsEntryReadOnly(entry))
                    return false;
            }

            if(pos.m_index < pos.m_container.childEntries.Count &&
                IsEntryReadOnly(pos.m_container.childEntries[pos.m_index].entry))
                return false;

            SequenceConditionalContainerEntry targetContainer =
                pos.m_container.entry as SequenceConditionalContainerEntry;
            if(targetContainer != null && !AllowModifyEntries(targetContainer))
                return false;

            return true;
        }

        /// <summary>
        /// Invalidates only the old and new hover boxes rather than the whole control, so hovering
        /// repaints little.
        /// </summary>
        SequenceEntry HoverEntry
        {
            get { return this.hoverEntry; }
            set
            {

                if(this.hoverEntry != value)
                {
                    if(hoverEntry != null)
                    {
                        this.Invalidate(
                            ToRectangle(this.GetEntryBounds(this.hoverEntry)));
                    }
                    this.hoverEntry = value;
                    if(this.hoverEntry != null)
                    {
                        this.Invalidate(
                            ToRectangle(this.GetEntryBounds(this.hoverEntry)));
                    }
                }
            }
        }

        /// <summary>
        /// Hover follows the mouse all the time. The drag manager sees movement only while the left
        /// button is held, which it needs to start a drag.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            EntryLayout layout = this.FindEntryAt(e.X, e.Y);

            this.HoverEntry = (layout != null ? layout.entry : null);

            if(e.Button == MouseButtons.Left)
            {
                m_dragManager.MouseMove(e.X, e.Y);
            }

        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
        }

        /// <summary>
        /// Select gives the control keyboard focus for arrow navigation. The drag manager also gets
        /// every left press; it ignores empty space and add-new rows itself.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if(e.Button == MouseButtons.Left)
            {
                this.Select();
                EntryLayout entryLayout = this.FindEntryAt(e.X, e.Y);
                SequenceEntry entry = entryLayout != null ? entryLayout.entry : null;

                // Clicking an add-new row opens a menu at the row's bottom left corner, as wide as
                // the row. Each item appends to the row's collection. AutoSize is off, and
                // menu_Layout keeps setting the width from dummyWidth.
                if(entry is NewActionListEntry)
                {
                    NewActionListEntry newEntry = (NewActionListEntry)entry;
                    ContextMenuStrip menu = new ContextMenuStrip();
                    menu.Items.Add("Action", null,
						delegate (object sender, EventArgs a) { this.AddAction( newEntry.m_entries ); } );
                    menu.Items.Add("Wait for", null,
						delegate (object sender, EventArgs a) { this.AddCondition( newEntry.m_entries ); } );
                    menu.Items.Add("Repeat", null,
						delegate (object sender, EventArgs a) { this.AddRepeat( newEntry.m_entries ); } );
                    menu.Items.Add("If", null,
						delegate (object sender, EventArgs a) { this.AddIf( newEntry.m_entries ); } );

                    menu.ShowImageMargin = false;
                    menu.ShowCheckMargin = false;
                    menu.Width = (int)entryLayout.rect.Width;
                    this.dummyWidth = (int)entryLayout.rect.Width;
                    menu.AutoSize = false;
                    menu.Layout += new LayoutEventHandler(this.menu_Layout);
                    menu.SizeChanged += new EventHandler(this.menu_SizeChanged);
                    menu.Show(this.PointToScreen(new Point((int)entryLayout.rect.Left - this.DisplayOrigin.X, (int)entryLayout.rect.Bottom - this.DisplayOrigin.Y)));
                    menu.Items[0].Width = 200;
                    menu.Closed += new ToolStripDropDownClosedEventHandler(this.menu_Closed);
                }
                else
                {

                    // A plain click selects only the entry, or clears everything on empty space.
                    // Ctrl toggles the entry. Other modifier combinations leave the selection as
                    // it is.
                    if(ModifierKeys == Keys.None)
                        SetSelection(entry);
                    else if(ModifierKeys == Keys.Control)
                        ToggleSelection(entry);
                }

                m_dragManager.MouseDown(e.X, e.Y);

            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            m_dragManager.MouseUp();
        }

        /// <summary>
        /// Makes the arrow keys, with or without Shift, reach OnKeyDown instead of moving focus to
        /// another control.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if((keyData & Keys.Shift) != 0)
                keyData &= ~Keys.Shift;

            switch(keyData)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Any key pressed without modifiers first collapses a multiple selection to the
            // focused entry.
            if(e.Modifiers == Keys.None)
            {
                if(this.m_focusedEntry != null && this.m_selectedEntries.Count > 1)
                {
                    this.SetSelection(this.m_focusedEntry);
                    this.ShowSelection();
                }
            }

            // Up and Down move through entries in on-screen order. Shift toggles the neighbour
            // into or out of the selection; otherwise the neighbour becomes the only selected
            // entry. The view then scrolls to it.
            switch(e.KeyCode)
            {
                case Keys.Down:
                {
                    SequenceEntry nextEntry = this.GetNextEntry(m_focusedEntry);
                    if(nextEntry != null)
                    {
                        if(e.Modifiers == Keys.Shift)
                            this.ToggleSelection(nextEntry);
                        else
                        {
                            this.SetSelection(nextEntry);
                        }
                        this.ShowSelection();
                    }
                    break;
                }

                case Keys.Up:
                {
                    SequenceEntry prevEntry = this.GetPreviousEntry(m_focusedEntry);
                    if(prevEntry != null)
                    {
                        if(e.Modifiers == Keys.Shift)
                            this.ToggleSelection(prevEntry);
                        else
                        {
                            this.SetSelection(prevEntry);
                        }
                        this.ShowSelection();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Pre-order step: the first child of a non-empty container, else the next sibling, else
        /// the next sibling of the nearest enclosing container that has one. With no start it
        /// returns the first top-level entry. Example for [A, R{B, C}, D]: A goes to R, R to B, B
        /// to C, C to D, and D to null.
        /// </summary>
        SequenceEntry GetNextEntry(SequenceEntry entry)
        {
            if(entry == null)
            {
                if(this.m_runSequence != null && this.m_runSequence.Entries.Count > 0)
                    return this.m_runSequence.Entries[0];
                else
                    return null;
            }

            SequenceConditionalContainerEntry conditionalContainer =
                entry as SequenceConditionalContainerEntry;

            if(conditionalContainer != null && conditionalContainer.Entries.Count > 0)
            {
                return conditionalContainer.Entries[0];
            }
            else
            {
                ISequenceEntryContainer container = entry.Parent;
                while(container != null)
                {
                    int index = container.Entries.IndexOf(entry);
                    if(index + 1 < container.Entries.Count)
                        return container.Entries[index + 1];

                    entry = container as SequenceConditionalContainerEntry;
                    container = (entry != null ? entry.Parent : null);
                }

            }

            return null;
        }

        /// <summary>
        /// Reverse of GetNextEntry. The first child of a container goes to the container itself;
        /// otherwise the previous sibling is taken and followed down to its deepest last child.
        /// With no start it returns the last top-level entry. Example for [A, R{B, C}, D]: D goes
        /// to C, C to B, B to R, and R to A.
        /// </summary>
        SequenceEntry GetPreviousEntry(SequenceEntry entry)
        {
            if(entry == null)
            {
                if(this.m_runSequence != null && this.m_runSequence.Entries.Count > 0)
                    return this.m_runSequence.Entries[this.m_runSequence.Entries.Count - 1];
                else
                    return null;
            }

            ISequenceEntryContainer container = entry.Parent;

            int index = container.Entries.IndexOf(entry);

            if(index == 0)
                return container as SequenceEntry;

            SequenceEntry prevEntry = container.Entries[index - 1];
            SequenceConditionalContainerEntry conditionalContainer =
                prevEntry as SequenceConditionalContainerEntry;

            while(conditionalContainer != null &&
                conditionalContainer.Entries.Count > 0)
            {
                prevEntry = conditionalContainer.Entries[conditionalContainer.Entries.Count - 1];
                conditionalContainer = prevEntry as SequenceConditionalContainerEntry;
            }

            return prevEntry;
        }

        /// <summary>
        /// Appends an action holding one undefined item, then selects and scrolls to it. Selecting
        /// reruns layout when the selection changes, so the new entry has bounds before
        /// ShowSelection uses them.
        /// </summary>
        void AddAction(SequenceEntryCollection entries)
        {
            ActionsEntry newEntry = new ActionsEntry(
                new UndefinedActionItem(SequenceItemId.Empty, null, null));
            entries.Add(newEntry);

            this.SetSelection(newEntry);
            this.ShowSelection();
        }

        /// <summary>
        /// Only this add path asks SelectionChanging first, and it adds nothing if a listener
        /// cancels.
        /// </summary>
        void AddCondition(SequenceEntryCollection entries)
        {
            if(ValidateChangeSelection())
            {
                SequenceConditionsEntry newEntry = new SequenceConditionsEntry(new UndefinedConditonItem(SequenceItemId.Empty, null, null));
                entries.Add(newEntry);

                SetSelection(newEntry);
                ShowSelection();
            }
        }

        void AddRepeat(SequenceEntryCollection entries)
        {
            SequenceRepeatEntry newEntry = new SequenceRepeatEntry();
            entries.Add(newEntry);

            SetSelection(newEntry);
            ShowSelection();
        }

        /// <summary>
        /// A new if starts with one undefined condition so that its header shows a line; a new
        /// repeat starts empty.
        /// </summary>
        void AddIf(SequenceEntryCollection entries)
        {
            SequenceIfEntry newEntry = new SequenceIfEntry();
            newEntry.Conditions.Add(new UndefinedConditonItem(SequenceItemId.Empty, null, null));

            entries.Add(newEntry);

            SetSelection(newEntry);
            ShowSelection();
        }

        /// <summary>
        /// Returns false when any SelectionChanging handler sets Cancel.
        /// </summary>
        bool ValidateChangeSelection()
        {
            CancelEventArgs cancelArgs = new CancelEventArgs();
            OnSelectionChanging(cancelArgs);
            return !cancelArgs.Cancel;
        }

        void disposeMenu(object sender, EventArgs e)
        {
            ((ContextMenuStrip)sender).Dispose();
        }

        /// <summary>
        /// Disposal is queued with BeginInvoke, so the menu is disposed after its Closed event has
        /// finished, not while it is still raising it.
        /// </summary>
        private void menu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            this.BeginInvoke(new EventHandler(this.disposeMenu), sender, EventArgs.Empty);
        }

        private void menu_SizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Width the open add-new menu is forced to on every layout pass, set from the clicked row
        /// before the menu is shown.
        /// </summary>
        int dummyWidth;
        private void menu_Layout(object sender, LayoutEventArgs e)
        {
            ((ContextMenuStrip)sender).Width = this.dummyWidth;
        }

        #region Drag handling

        /// <summary>
        /// Drag steps: MouseDown picks the entries and their bounding rectangle, MouseMove starts
        /// DoDragDrop once the pointer leaves the system drag box, OnDragMove and GetDragState
        /// check the target as the pointer moves, OnDragDrop applies the change, and EndDrag
        /// resets. m_mustCopy forces a copy when a dragged entry or the clicked entry's parent has
        /// already run or is running.
        /// </summary>
        class EntryDragManager : DragManager
        {
            RunSequenceEditor m_owner;
            EntryLayout[] m_dragEntryLayouts;
            SequenceEntry[] m_dragEntries;

            RectangleF m_dragRectangle;
            bool m_mustCopy;

            Point m_dragStart;
            bool m_dragging;

            /// <summary>
            /// Read by OnPaint to draw the drop line. Null hides it, which is why invalid targets
            /// set it to null.
            /// </summary>
            internal InsertPosition m_currInsertPosition;

            internal EntryDragManager(RunSequenceEditor owner)
            {
                this.m_owner = owner;

                this.PaintDragWindow += new PaintEventHandler(dm_PaintDragWindow);
            }

            /// <summary>
            /// Only a valid target is kept for the drop line. The whole control is invalidated
            /// because the old line may be anywhere.
            /// </summary>
            protected override void OnDragMove(Point p)
            {
                base.OnDragMove(p);

                Point loc = this.m_owner.PointToClient(p);
                InsertPosition insertPos = this.m_owner.FindInsertPointAt(loc.X, loc.Y);

                if(this.m_owner.ValidateInsertPosition(m_dragEntries, insertPos, m_mustCopy || ModifierKeys == Keys.Control))
                {
                    this.m_currInsertPosition = insertPos;
                }
                else
                {
                    this.m_currInsertPosition = null;
                }

                this.m_owner.Invalidate();
            }

            /// <summary>
            /// A selected entry drags the whole selection if it is consecutive; an unselected one
            /// drags alone. OnMouseDown has already updated the selection by then. The drag
            /// rectangle runs from the first layout's top to the last one's bottom: boxes at 10–31
            /// and 35–56 give top 10 and height 46.
            /// </summary>
            internal void MouseDown(int x, int y)
            {
                EntryLayout entryLayout = m_owner.FindEntryAt(x, y);
                SequenceEntry entry = entryLayout != null ? entryLayout.entry : null;

                if(entry == null || entry is NewActionListEntry)
                    return;

                SequenceEntry[] dragEntries = null;
                if(m_owner.IsSelected(entry))
                {
                    dragEntries = m_owner.GetConsecutiveSelection();
                    if(dragEntries == null)
                        return;
                }
                else
                {
                    dragEntries = new SequenceEntry[] { entry };
                }

                m_mustCopy = false;
                foreach(SequenceEntry dragEntry in dragEntries)
                {
                    SequenceEntryExecuteState state = this.m_owner.GetEntryExecuteState(dragEntry);
                    if(state != SequenceEntryExecuteState.None)
                        m_mustCopy = true;
                }

                SequenceEntry parentEntry = entry.Parent as SequenceEntry;

                if(parentEntry != null)
                {

                    SequenceEntryExecuteState state = m_owner.GetEntryExecuteState(parentEntry);
                    if(state != SequenceEntryExecuteState.None)
                        m_mustCopy = true;
                }

                m_dragEntries = dragEntries;
                m_dragEntryLayouts = new EntryLayout[m_dragEntries.Length];

                m_dragRectangle = RectangleF.Empty;

                for(int i = 0; i < dragEntries.Length; i++)
                {
                    EntryLayout entryLayout2 = m_owner.GetEntryLayout(m_dragEntries[i]);
                    this.m_dragEntryLayouts[i] = entryLayout2;

                    if(i == 0)
                        this.m_dragRectangle = entryLayout2.rect;
                    else
                        this.m_dragRectangle.Height = entryLayout2.rect.Bottom - this.m_dragRectangle.Y;
                }
                this.m_dragStart = new Point(x, y);

            }

            /// <summary>
            /// A drag starts only once the pointer leaves a DragSize box centred on the press
            /// point. Example: size 4 by 4 pressed at (100, 50) covers x 98 to 101; moving to (102,
            /// 50) starts the drag. m_dragging stops a second start in the same press.
            /// </summary>
            internal void MouseMove(int x, int y)
            {
                if(this.m_dragEntryLayouts != null && !m_dragging)
                {
                    // Make sure drag rectangle is reasonable size.
                    var dragSize = SystemInformation.DragSize;

                    var dragRect = new Rectangle(
                        new Point(-dragSize.Width / 2, -dragSize.Height / 2), dragSize)
                    {
                        X = this.m_dragStart.X - dragSize.Width / 2,
                        Y = this.m_dragStart.Y - dragSize.Height / 2
                    };

                    if(!dragRect.Contains(x, y))
                    {
                        this.m_dragging = true;
                        this.DoDragDrop(
                            new Size((int)this.m_dragRectangle.Width, (int)this.m_dragRectangle.Height),
                            new Point(x, y));
                    }
                }
            }

            internal void MouseUp()
            {
                EndDrag();
            }

            protected override void OnDragCancel()
            {
                base.OnDragCancel();
                EndDrag();
            }

            /// <summary>
            /// Checks the drop point again and refuses a target container marked ContainerReadOnly.
            /// A copy inserts clones in order from the insert index. A move within the same list
            /// uses Move with the index corrected for the block taken out: moving two entries from
            /// index 1 to position 5 gives 3. A move into another list inserts the entries there in
            /// order.
            /// </summary>
            protected override void OnDragDrop(Point p)
            {
                base.OnDragDrop(p);

                Point loc = this.m_owner.PointToClient(p);
                InsertPosition pos = this.m_owner.FindInsertPointAt(loc.X, loc.Y);

                if(this.m_owner.ValidateInsertPosition(m_dragEntries, pos, m_mustCopy || ModifierKeys == Keys.Control))
                {
                    EntryState state = EntryState.Normal;

                    SequenceConditionalContainerEntry modifiedContainer =
                        pos.m_container != null ? pos.m_container.entry as SequenceConditionalContainerEntry : null;

                    if(modifiedContainer != null)
                    {
                        state = this.m_owner.GetEntryState(modifiedContainer);
                    }

                    if((state & EntryState.ContainerReadOnly) == 0)
                    {
                        SequenceEntryCollection entries = modifiedContainer != null ?
                            modifiedContainer.Entries : this.m_owner.m_runSequence.Entries;

                        SequenceEntryCollection oldEntries = m_dragEntries[0].Parent.Entries;

                        if(this.m_mustCopy || ModifierKeys == Keys.Control)
                        {
                            int index = pos.m_index;
                            foreach(SequenceEntry entry in m_dragEntries)
                            {
                                entries.Insert(index++, entry.Clone(true));
                            }
                        }
                        else
                        {
                            if(entries == oldEntries)
                            {
                                int oldStart = oldEntries.IndexOf(m_dragEntries[0]);
                                int index = pos.m_index;

                                if(index > oldStart)
                                    index -= m_dragEntries.Length;

                                oldEntries.Move(oldStart, m_dragEntries.Length, index);
                            }
                            else
                            {
                                for(int i = 0; i < m_dragEntries.Length; i++)
                                {
                                    entries.Insert(pos.m_index + i, m_dragEntries[i]);
                                }
                            }
                        }
                    }
                }

                EndDrag();
            }

            /// <summary>
            /// m_dragEntries is kept, but clearing the layouts stops MouseMove from starting
            /// another drag until the next MouseDown.
            /// </summary>
            void EndDrag()
            {
                this.m_currInsertPosition = null;
                this.m_dragging = false;

                this.m_dragEntryLayouts = null;
            }

            /// <summary>
            /// Uses the same checks as the drop. Ctrl or a forced copy gives Copy, otherwise Move.
            /// An invalid target or a locked target container gives None.
            /// </summary>
            protected override DragState GetDragState(Point p)
            {
                Point loc = this.m_owner.PointToClient(p);
                InsertPosition pos = this.m_owner.FindInsertPointAt(loc.X, loc.Y);

                if(this.m_owner.ValidateInsertPosition(m_dragEntries, pos, m_mustCopy || ModifierKeys == Keys.Control))
                {
                    EntryState state = EntryState.Normal;

                    SequenceEntry modifiedContainerEntry =
                        pos.m_container != null ? pos.m_container.entry : null;

                    if(modifiedContainerEntry != null)
                    {
                        state = this.m_owner.GetEntryState(modifiedContainerEntry);
                    }

                    if((state & EntryState.ContainerReadOnly) == 0)
                    {
                        if(ModifierKeys == Keys.Control)
                        {
                            return DragState.Copy;
                        }
                        else if(!this.m_mustCopy)
                        {
                            return DragState.Move;
                        }
                        else
                        {
                            return DragState.Copy;
                        }
                    }
                }

                return DragState.None;
            }

            public override void SetDragCursor(DragState e)
            {
                base.SetDragCursor(e);
            }

            /// <summary>
            /// Draws the dragged boxes on white in Normal state. Offsetting by the drag rectangle's
            /// location puts the first box at the window's top left. Children of dragged containers
            /// are drawn with their real states through DrawEntry's recursion.
            /// </summary>
            void dm_PaintDragWindow(object sender, PaintEventArgs e)
            {
                Rectangle drawRect = new Rectangle(0, 0,
                    (int)this.m_dragRectangle.Width, (int)this.m_dragRectangle.Height);

                e.Graphics.FillRectangle(Brushes.White, drawRect);

                foreach(EntryLayout layout in this.m_dragEntryLayouts)
                {
                    this.m_owner.DrawEntry(e.Graphics, layout, EntryState.Normal,
                        m_dragRectangle.Location);

                }
            }
        }
        #endregion

        /// <summary>
        /// One laid-out entry. rect is in content coordinates, before scrolling. contentsRect is
        /// set only for containers and marks their child list; it stays empty otherwise, which
        /// OnPaint checks. childEntries are in on-screen order and may end with an add-new
        /// placeholder.
        /// </summary>
        class EntryLayout
        {
            internal SequenceEntry entry;

            internal RectangleF rect;
            internal RectangleF contentsRect;
            internal List<EntryLayout> childEntries = new List<EntryLayout>();
            internal bool includeAddNewEntry;

            internal EntryLayout(SequenceEntry entry, RectangleF rect)
            {
                this.entry = entry;
                this.rect = rect;
            }

            internal void AddChild(EntryLayout childLayout)
            {
                this.childEntries.Add(childLayout);
            }
        }

        /// <summary>
        /// Top and bottom colors of a vertical gradient. The one-color constructor sets both the
        /// same, which FillRectangle draws as a solid fill.
        /// </summary>
        struct FillColor
        {
            internal Color start;
            internal Color end;

            internal FillColor(Color start, Color end)
            {
                this.start = start;
                this.end = end;
            }

            internal FillColor(Color color)
            {
                this.start = color;
                this.end = color;
            }
        }

        /// <summary>
        /// Layout-only placeholder for an add-new row that remembers the collection new entries go
        /// into. It never joins a sequence, so validating or cloning it throws, and it equals only
        /// itself.
        /// </summary>
        class NewActionListEntry : SequenceEntry
        {
            internal SequenceEntryCollection m_entries;

            internal NewActionListEntry(SequenceEntryCollection entries)
            {
                this.m_entries = entries;
            }

            public override ValidationErrors Validate(ISequenceOperandsProvider resolverProvider)
            {
                throw new InvalidOperationException("Cannot validate NewActionListEntry");
            }

            public override bool AllowEditWhileActive
            {
                get { return false; }
            }

            public override IRunSequenceOperand[] GetAllOperands()
            {
                return new IRunSequenceOperand[0];
            }

            public override IRunSequenceItem[] GetOperandItems(IRunSequenceOperand operand)
            {
                return new IRunSequenceItem[0];
            }

            public override SequenceEntry Clone(bool createNewInstanceId)
            {
                throw new InvalidOperationException("Cannot clone a NewActionListEntry");
            }

            public override bool ContentsEquals(SequenceEntry other)
            {
                return other == this;
            }
        }
    }
}
