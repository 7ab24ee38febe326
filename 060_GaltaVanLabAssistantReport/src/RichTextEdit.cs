/*
 * Pairs a RichTextBox with a formatting toolbar and keeps a parsed RichTextData model, held by
 * rtfCore, in step with the box. The Rtf setter parses a string into the model and pushes it to
 * the box, or defers the push until OnShow while the control is hidden. Edits typed into the box
 * come back through richTextBox_TextChanged, which re-parses the box's RTF into the model;
 * isSetting stops a push from echoing back as an edit. The Rtf getter regenerates a string from
 * the model and caches it until the model changes. Toolbar commands read the format of the current
 * selection from the model and write changes into it, after which the whole document is pushed to
 * the box again.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;

namespace GaltaVan.LabAssistant.Report
{
	[System.ComponentModel.Designer(typeof(Designer))]
	public class RichTextEdit : UserControl, IUICommandListener, IDisplayStateListener
	{
        internal class Designer : System.Windows.Forms.Design.ControlDesigner{
            protected override void PreFilterProperties(System.Collections.IDictionary properties){
                base.PreFilterProperties(properties);
            }
        }
        private Panel toolbarPanel;
        private ToolBar dummyToolBar;
        private ToolBarButton toolBarButton1;
        private ToolBarButton toolBarButton2;
        private ToolBarButton toolBarButton3;
		private System.Windows.Forms.RichTextBox richTextBox;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private FontDescr defaultFontDescr;
		private RichTextCore rtfCore;
		private RtfParser rtfParser;
		private RichTextData richTextData;
		private string currFontSizeString;
		private float currFontSize;

		/// <summary>
		/// defaultFont and defaultFontDescr are kept mutually exclusive by their setters, so the
		/// Rtf setter applies at most one of them.
		/// </summary>
		private Font defaultFont = new Font("Times New Roman", 12);
		/// <summary>
		/// Null means the cached string is stale; every path that replaces or pushes the model
		/// resets it.
		/// </summary>
		private string cachedReturnRTF;
		/// <summary>
		/// True only while TransferRTFToControl assigns richTextBox.Rtf, so the resulting
		/// TextChanged is not parsed back into the model.
		/// </summary>
		private bool isSetting;
		private bool isShown;

        /// <summary>
        /// If an update of the RTF string is requested while we are not shown, we need to cache
        /// the RTF string and only update the RichTextBox contol when we are shown.
        /// </summary>
		private bool pendingTransferToControl;

        /// <summary>
        /// Focus and select-all requests are remembered so OnShow can repeat them after a deferred
        /// transfer has replaced the box's text.
        /// </summary>
        private bool shouldFocusEdit;
        private bool shouldSelectAll;

		public RichTextEdit()
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
            InitializeComponent();

			this.richTextBox.HandleCreated += new EventHandler(richTextBox_HandleCreated);

            // The placeholder toolbar is swapped for the registered "reportFormatToolbar" command
            // set only if one exists; otherwise the dummy buttons stay.
            CommandSet formatToolbar = UICommandManager.getCommandSet("reportFormatToolbar");
            if(formatToolbar != null){
                this.toolbarPanel.Controls.Remove(this.dummyToolBar);
                UICommandManager.AddControlBar(this.toolbarPanel, formatToolbar);
            }

            // rtfCore has to exist before the first Rtf assignment, which stores the parsed data
            // in it.
            rtfCore = new RichTextCore();
            Rtf = "Hej";
        }

		public Font DefaultFont{
			get{
				return defaultFont;
			}
			set{
				defaultFont = value;
				defaultFontDescr = null;
			}
		}

		public FontDescr DefaultFontDescr{
			get{
				return defaultFontDescr;
			}
			set{
				defaultFontDescr = value;
				defaultFont = null;
			}
		}

		public string Rtf{
			get{
				// Regeneration happens only on the first get after a change; later gets return the
				// same string.
				if( cachedReturnRTF == null ){
					RichTextData docText = rtfCore.RichTextData;

					RtfWriter rtfWriter = new RtfWriter( docText );
					cachedReturnRTF = rtfWriter.GenerateRTFString();
				}
				return cachedReturnRTF;
			}
			set{
				string rtfString = value;
				ArrayList disposableList = new ArrayList();

				rtfParser = new RtfParser();

				if(defaultFont != null){
					rtfParser.DefaultFont = defaultFont;
				}
				if( defaultFontDescr != null ){
					// The HybridFont and the Font made from it are needed only while parsing, so
					// both are queued for disposal afterwards.
					HybridFont hybridFont = defaultFontDescr.ToPhysicalFont();
					disposableList.Add(hybridFont);

					Font tempFont = hybridFont.ToFont();
					rtfParser.DefaultFont = tempFont;
					disposableList.Add(tempFont);
				}

				rtfParser.SetRtfString(rtfString);
				richTextData = rtfParser.GetDocumentText();

				rtfCore.RichTextData = richTextData;

				// Counts down from Count-1 to 0, so the Font is disposed before the HybridFont it
				// was made from.
				for( int i = disposableList.Count; --i >= 0; ){
					((IDisposable) disposableList[i]).Dispose();
				}

				cachedReturnRTF = null;
				
                // A hidden control is not written to; the pending flag lets OnShow or the next
                // TransferFromControl do the push.
                if (isShown)
                    TransferRTFToControl();
                else
                    pendingTransferToControl = true;
			}
		}

		/// <summary>
		/// The selection is applied now and again in OnShow, since a deferred transfer would
		/// replace the text it covered.
		/// </summary>
		public void SelectAll(){
			this.richTextBox.SelectAll();
            this.shouldSelectAll = true;
		}

		public void FocusEdit(){
			this.richTextBox.Select();
            this.shouldFocusEdit = true;
		}

		private void richTextBox_HandleCreated( object source, EventArgs e ){
		}

        /// <summary>
        /// The deferred transfer runs before focus and select-all are replayed, so they act on the
        /// new text.
        /// </summary>
        public void OnShow()
        {
            this.isShown = true;

            if (this.pendingTransferToControl)
                this.TransferRTFToControl();

            if (this.shouldFocusEdit)
            {
                this.richTextBox.Select();
                this.shouldFocusEdit = false;
            }

            if (this.shouldSelectAll)
            {
                this.richTextBox.SelectAll();
                this.shouldSelectAll = false;
            }
        }

        public void OnHide()
        {
            // Clearing isShown makes later Rtf assignments defer their push to the box until
            // OnShow.
            this.isShown = false;
        }

		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ){
			if( disposing && components != null){
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void TransferFromControl(){
            // A pending push is done first so the box holds the model's content before it is read
            // back.
            if (pendingTransferToControl)
            {
                TransferRTFToControl();
            }

			string rtfString = richTextBox.Rtf;
			// A null Rtf from the box is replaced by a single space so the parser always gets a
			// string.
			if(rtfString == null){
				rtfString = " ";
			}
	
			this.rtfParser = new RtfParser( rtfString );
			richTextData = rtfParser.GetDocumentText();

			rtfCore.RichTextData = richTextData;
        	// Clearing the cache makes the Rtf getter reflect the user's edits.
        	cachedReturnRTF = null;
		}

		private void TransferRTFToControl(){
			this.pendingTransferToControl = false;

            // The selection is saved before Rtf is assigned and restored afterwards, so a format
            // change keeps the user's selection.
            int selStart = this.richTextBox.SelectionStart;
            int selLength = this.richTextBox.SelectionLength;
			
			RichTextData docText = rtfCore.RichTextData;
			RtfWriter rtfWriter = new RtfWriter( docText );
			string rtfString = rtfWriter.GenerateRTFString();
			this.isSetting = true;
			richTextBox.Rtf = rtfString;
            if (selLength >= 0)
                richTextBox.Select(selStart, selLength);

			cachedReturnRTF = null;
			this.isSetting = false;
		}
		
		private CharFormat GetActiveCharFormat(){
            int selStart = this.richTextBox.SelectionStart;
            int selLength = this.richTextBox.SelectionLength;
			
			// The range runs from selection start to end in model positions, e.g. start 5 and
			// length 3 give 5..8; with no selection it is the empty range at the caret.
			RichTextRange range = rtfCore.GetRange(selStart, selStart + selLength);

			return range.CharFormat;
		}

		private void SetActiveCharFormat(CharFormat charFormat){
            int selStart = this.richTextBox.SelectionStart;
            int selLength = this.richTextBox.SelectionLength;
            int controlTextLength = this.richTextBox.TextLength;

            // Example: box TextLength 10 with all 10 characters selected, and a model TextLength
            // of 11, gives the range 0..11.
            if (selLength == controlTextLength){
                // When all text is selected we set the charformat of the underlying RTF data
                // to the complete range (including it tailing newline character).
                int selEnd = this.rtfCore.TextLength;
                selLength = selEnd;
			}
			
			RichTextRange range = rtfCore.GetRange(selStart, selStart + selLength);

			range.CharFormat = charFormat;
            
            // The whole document is rewritten into the box so it shows the new format; isSetting
            // keeps this from being parsed back.
            TransferRTFToControl();
		}

		
        private static readonly object illegalProperty = new object();

		/// <summary>
		/// Null means the attribute is not set for the range, which updateCommand shows as an
		/// indeterminate state. Bold, italic and underline map to TF_TRUE or TF_FALSE, with any
		/// underline style other than None counting as true; font size comes back as the float
		/// Height.
		/// </summary>
		private object GetProperty(UICommand cmd)
		{
            CharFormat charFormat = GetActiveCharFormat();
			if (charFormat == null){
                return null;
            }
			
            if (cmd == TextFormatCommand.FACE_NAME){
                if (!charFormat.HasFontFamily){
                    return null;
                }
                else{
					FontFamily fontFamily = charFormat.FontFamily;
                    return fontFamily.Name;
                }
            }
            if (cmd == TextFormatCommand.FONT_SIZE){
				if(!charFormat.HasHeight){
					return null;
				}

				return charFormat.Height;
            }
            
            if (cmd == TextFormatCommand.BOLD){
                if (!charFormat.HasBold){
                    return null;
                }
				return charFormat.Bold ? FormattableFontStyles.TF_TRUE : FormattableFontStyles.TF_FALSE;
            }
            
            if (cmd == TextFormatCommand.ITALIC){
				if(!charFormat.HasItalic){
                    return null;
                }
				return charFormat.Italic ? FormattableFontStyles.TF_TRUE : FormattableFontStyles.TF_FALSE;
            }
            if (cmd == TextFormatCommand.UNDERLINE){
                if (!charFormat.HasUnderline){
                    return null;
                }
				return (charFormat.Underline == Underline.None) ? FormattableFontStyles.TF_FALSE : FormattableFontStyles.TF_TRUE;
            }
            
            return null;
		}
		
		private void SetProperty( UICommand cmd, object property )
		{
			CharFormat charFormat = GetActiveCharFormat();
			if (charFormat == null){
				return;
			}
			// The clone lets the Equals check below skip a full rewrite of the box when the
			// command changes nothing.
			CharFormat oldFormat = (CharFormat) charFormat.Clone();
            if (cmd == TextFormatCommand.FACE_NAME){
                string faceName = (string)property;
				charFormat.FontFamily = new FontFamily( faceName );
            }
            if (cmd == TextFormatCommand.FONT_SIZE){
				charFormat.Height = (float) property;
            }
            if (cmd == TextFormatCommand.BOLD){
				charFormat.Bold = ((FormattableFontStyles)property) == FormattableFontStyles.TF_TRUE;
            }
            if (cmd == TextFormatCommand.ITALIC){
				charFormat.Italic = ((FormattableFontStyles)property) == FormattableFontStyles.TF_TRUE;
            }
            if (cmd == TextFormatCommand.UNDERLINE){
				charFormat.Underline = ((FormattableFontStyles)property) == FormattableFontStyles.TF_TRUE ? Underline.Standard : Underline.None;
            }
			if( oldFormat.Equals( charFormat ) ){
				return;
			}
			SetActiveCharFormat( charFormat );
		}
		
		#endregion

		#region IUICommandListener implementation
		/// <summary>
		/// Handles only the five text-format commands and returns false for any other. A found
		/// value enables the command, sets the check state of toggles and sets the combo boxes'
		/// selected entries.
		/// </summary>
		public bool updateCommand(UICommand cmd, CommandUpdater cu)
		{
			if (cmd == TextFormatCommand.FACE_NAME
				|| cmd == TextFormatCommand.FONT_SIZE
				|| cmd == TextFormatCommand.BOLD
				|| cmd == TextFormatCommand.ITALIC
				|| cmd == TextFormatCommand.UNDERLINE)
			{
				object property = GetProperty( cmd );
				if( property == illegalProperty ){
					return false;
				}
				cu.enable();
				if( property != null){
					if( property is FormattableFontStyles ){
						cu.Checked = ((FormattableFontStyles) property) == FormattableFontStyles.TF_TRUE;
					}
					if ( cmd == TextFormatCommand.FONT_SIZE ){
						float size = (float) property;
						ComboBoxCommandUpdater fontSizeCu = (ComboBoxCommandUpdater) cu;
						// The size string is rebuilt only when the size changes; "0.#" turns 12
						// into "12" and 10.5 into "10.5".
						if( currFontSizeString == null || currFontSize != size ){
							currFontSize = size;
							currFontSizeString = currFontSize.ToString( "0.#" );
						}
						fontSizeCu.SetSelectedItem( currFontSizeString );
					}
					if ( cmd == TextFormatCommand.FACE_NAME ){
						string faceName = (string) property;
						ComboBoxCommandUpdater fontNameCu = (ComboBoxCommandUpdater) cu;
						fontNameCu.SetSelectedString( faceName );
					}
				}
				else{
					// A null value leaves the command enabled but shows it as indeterminate.
					cu.CheckState = CheckState.Indeterminate;
				}
				return true;
			}

			return false;
		}

		public bool processCommand(UICommand cmd, CommandState cmdState)
		{
			if (cmd == TextFormatCommand.FACE_NAME
				|| cmd == TextFormatCommand.FONT_SIZE
				|| cmd == TextFormatCommand.BOLD
				|| cmd == TextFormatCommand.ITALIC
				|| cmd == TextFormatCommand.UNDERLINE)
			{
				object property = GetProperty( cmd );
				if( property == illegalProperty ){
					return false;
				}
				
				if(cmd == TextFormatCommand.BOLD
					|| cmd == TextFormatCommand.ITALIC
					|| cmd == TextFormatCommand.UNDERLINE)
				{
					// A toggle is turned off only when the whole range has it set; false or null
					// turns it on, so a partly bold selection becomes all bold.
					bool enable = true;
					if(property is FormattableFontStyles ){
						if((FormattableFontStyles) property == FormattableFontStyles.TF_TRUE){
							enable = false;
						}
					}
					SetProperty( cmd, enable ? FormattableFontStyles.TF_TRUE : FormattableFontStyles.TF_FALSE );
				}
				if ( cmd == TextFormatCommand.FONT_SIZE ){
					ComboBoxCommandState fontSizeCmdState = (ComboBoxCommandState) cmdState;
					string text = (string) fontSizeCmdState.SelectedItem;
					// The combo's selected text is parsed as a double and narrowed to float, the
					// type SetProperty casts FONT_SIZE values to.
					float size = (float) DoubleUtilities.parse(text);
					SetProperty( cmd, size );
				}
				if ( cmd == TextFormatCommand.FACE_NAME ){
					ComboBoxCommandState faceNameCmdState = (ComboBoxCommandState) cmdState;
					// The face name comes from the FontDescr selected in the FaceNameEdit, not
					// from the combo's text.
					FaceNameEdit faceNameEdit = (FaceNameEdit) faceNameCmdState.ComboBox;
					FontDescr selFont = faceNameEdit.getSelectedFont();
					string faceName = selFont.Name;
					SetProperty( cmd, faceName );
				}				
				return true;
			}

			return false;
		}
		#endregion
        
		/// <summary>
		/// The fill-docked box is added before the top-docked panel, so docking gives the panel its
		/// strip first and the box fills the rest.
		/// </summary>
		private void InitializeComponent()
		{
            this.toolbarPanel = new Panel();
            this.dummyToolBar = new ToolBar();
            this.toolBarButton1 = new ToolBarButton();
            this.toolBarButton2 = new ToolBarButton();
            this.toolBarButton3 = new ToolBarButton();
			this.richTextBox = new System.Windows.Forms.RichTextBox();
            this.toolbarPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolbarPanel
            // 
            this.toolbarPanel.Controls.Add(this.dummyToolBar);
            this.toolbarPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolbarPanel.Location = new System.Drawing.Point(0, 0);
            this.toolbarPanel.Name = "toolbarPanel";
            this.toolbarPanel.Size = new System.Drawing.Size(552, 30);
            this.toolbarPanel.TabIndex = 2;
            // 
            // dummyToolBar
            // 
            this.dummyToolBar.Buttons.AddRange(new ToolBarButton[]{
                                                                      this.toolBarButton1,
                                                                      this.toolBarButton2,
                                                                      this.toolBarButton3});
            this.dummyToolBar.DropDownArrows = true;
            this.dummyToolBar.Location = new System.Drawing.Point(0, 0);
            this.dummyToolBar.Name = "dummyToolBar";
            this.dummyToolBar.ShowToolTips = true;
            this.dummyToolBar.Size = new System.Drawing.Size(552, 28);
            this.dummyToolBar.TabIndex = 0;
            // 
            // richTextBox
            // 
            this.richTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox.Location = new System.Drawing.Point(0, 30);
            this.richTextBox.Name = "richTextBox";
            this.richTextBox.Size = new System.Drawing.Size(552, 234);
            this.richTextBox.TabIndex = 3;
            this.richTextBox.Text = "richTextBox";
            this.richTextBox.TextChanged += new System.EventHandler(this.richTextBox_TextChanged);
            // 
            // RichTextEdit
            // 
            this.Controls.Add(this.richTextBox);
            this.Controls.Add(this.toolbarPanel);
            this.Name = "RichTextEdit";
            this.Size = new System.Drawing.Size(552, 264);
            this.toolbarPanel.ResumeLayout(false);
            this.ResumeLayout(false);
		}

        private void richTextBox_TextChanged(object sender, EventArgs e)
        {
            // Skips the TextChanged raised by TransferRTFToControl's own Rtf assignment; only user
            // edits are parsed back.
            if (isSetting)
                return;

            TransferFromControl();
        }
    }
}
