/*
 * Edits a chemical reaction as text and, when not editing, shows it as rendered rich text. A
 * hidden TextBox and a RichTextLabel fill the control. Gaining focus hides the label and shows the
 * TextBox; when the TextBox loses focus, its text is stored and the label is redrawn.
 * updateReaction parses the stored text, renders it to RTF sized to the control width, and runs
 * after every text or size change.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using GaltaVan.UI;
using GaltaVan.Util.Parser;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.ChemModel { 
	public class ReactionEdit: System.Windows.Forms.Control {
		private string reactionText;
		private TextBox edit = new TextBox();
		private RichTextLabel richTextLabel = new RichTextLabel();

		private TextReactionParser reactionParser = new TextReactionParser();	
		
		public ReactionEdit() {
			edit.Visible = false;
			this.Controls.Add(edit);
						
			this.Controls.Add(richTextLabel);
								
			richTextLabel.MouseDown += new MouseEventHandler(richTextLabel_mouseDown);
			
			richTextLabel.BackColor = edit.BackColor;
			richTextLabel.BorderStyle = ControlBorderStyle.NoBorder;
			richTextLabel.WordWrap = true;
			richTextLabel.VerticalVisible = ScrollBarVisible.Never;

			edit.LostFocus += new System.EventHandler(edit_lostFocus);
			edit.TextChanged += new System.EventHandler(edit_textChanged);
		}

		protected override void OnTextChanged(EventArgs _event) {
			base.OnTextChanged(_event);
		}


		
		/// <summary>
		/// Reads the horizontal DPI from a screen device context obtained with a zero window
		/// handle, so the pixel-to-twip conversion matches the display.
		/// </summary>
		private void updateReaction() {
			// Get a screen DC..
			IntPtr hdc = IntPtr.Zero;
			Graphics g = Graphics.FromHwnd(hdc);
			IntPtr dcptr = g.GetHdc();
			int dpi = GaltaVan.WinInterop.Gdi.GetDeviceCaps(dcptr,
				GaltaVan.WinInterop.Gdi.LOGPIXELSX);
			g.ReleaseHdc(dcptr);
			g.Dispose();
			
			// Calculate the number of twip logical units per pixel
			int pixeldpi = dpi;

			// Half the client width, in twips, is passed as the layout width for the rendered
			// reaction.
			int ntwips = (int) UnitConversion.logicalUnitsToTwips(
				ClientSize.Width, pixeldpi) / 2;
			
			MolecularReaction reaction;
			
			try {
				// Null or empty text renders a null reaction instead of being parsed.
				if (reactionText != null && reactionText.Length > 0)
					reaction = reactionParser.parse(reactionText);
				else
					reaction = null;
				richTextLabel.RTF = ReactionText.createReactionRTF(reaction, ntwips, Font.Size, null);
			}
			catch (ParseFailedException) {
				richTextLabel.RTF = LabAssistantResources.GetDefaultString("re_illegalReaction");
			}
		}
		
		public void setReaction(MolecularReaction reaction) {
			reactionText = ReactionText.createReactionText(reaction, true);
			
			updateReaction();
		}
						
		public string getReactionText() {
			return reactionText;
		}
			
		public void setReactionText(string value) {
			reactionText = value;
			
			updateReaction();
		}
		
		private void richTextLabel_mouseDown(Object source, MouseEventArgs me) {
			Focus();
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);

			edit.SetBounds(0, 0, this.Width, this.Height);

			// The control adopts the size the TextBox settled on, then gives the label the same
			// bounds.
			Size = new System.Drawing.Size(edit.Width,
				edit.Height);
						
			this.richTextLabel.SetBounds(0, 0,
				this.Width, this.Height);

			updateReaction();
		}
				
		protected void edit_lostFocus(object source, EventArgs e) {
			reactionText = edit.Text;
			richTextLabel.Visible = true;
			edit.Visible = false;

			updateReaction();
			
			// The control's own LostFocus is raised here, after the text is committed, because
			// OnLostFocus below is left empty.
			base.OnLostFocus(e);
		}

		protected void edit_textChanged(object source, EventArgs e) {
			reactionText = edit.Text;
			
			OnTextChanged(e);
		}
		
		protected override void OnGotFocus(EventArgs e) {
			base.OnGotFocus(e);

			// Switches to editing mode; clicking the label also arrives here through Focus.
			richTextLabel.Visible = false;
			edit.Text = reactionText;
			edit.Visible = true;
			edit.Focus();
		}

		/// <summary>
		/// Left empty so that the control losing focus to its own TextBox, which OnGotFocus causes,
		/// does not raise LostFocus.
		/// </summary>
		protected override void OnLostFocus(EventArgs e) {
		}
	}

}
