/*
 * Checks that text format commands on a control bar reach a document control and change its font.
 * FormattedText answers the command manager in two ways: updateCommand sets each button or combo
 * to match the current font, and processCommand applies the user's choice. ShowBar registers the
 * format commands, places the text box in a panel and makes it that panel's document command
 * listener. It then adds a bar with the chosen commands and shows the form. The tests click the
 * button, select a face or type a size, and read the text's font back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.UI;

namespace GaltaVan.Tests.UI
{
    public class TextFormatCommandTests
    {
        /// <summary>A text box that carries out the text format commands on its font, as the report's texts do.</summary>
        class FormattedText : TextBox, IUICommandListener
        {
            public bool updateCommand(UICommand cmd, CommandUpdater cu)
            {
                // Bold reports its state through Checked and the face name through the combo's
                // selected string; font size only needs enabling. Any other command returns false
                // and is left unhandled here.
                if (cmd == TextFormatCommand.BOLD)
                    cu.Checked = Font.Bold;
                else if (cmd == TextFormatCommand.FACE_NAME)
                    ((ComboBoxCommandUpdater)cu).SetSelectedString(Font.FontFamily.Name);
                else if (cmd != TextFormatCommand.FONT_SIZE)
                    return false;
                cu.enable();
                return true;
            }

            public bool processCommand(UICommand cmd, CommandState cmdState)
            {
                // XOR flips only the bold bit, leaving the other styles as they were.
                if (cmd == TextFormatCommand.BOLD)
                    Font = new Font(Font, Font.Style ^ FontStyle.Bold);
                else if (cmd == TextFormatCommand.FACE_NAME)
                {
                    // The face combo on the bar is a FaceNameEdit, and the new font keeps the
                    // current size.
                    FaceNameEdit edit = (FaceNameEdit)((ComboBoxCommandState)cmdState).ComboBox;
                    Font = new Font(edit.getSelectedFont().Name, Font.Size);
                }
                else if (cmd == TextFormatCommand.FONT_SIZE)
                    Font = new Font(Font.FontFamily, float.Parse((string)((ComboBoxCommandState)cmdState).SelectedItem,
                        System.Globalization.CultureInfo.InvariantCulture));
                else
                    return false;
                return true;
            }
        }

        static ToolStrip ShowBar(Form form, FormattedText text, params UICommand[] commands)
        {
            // Registers the format commands so the bar below can build items for them.
            UICommandManager.addCommands(typeof(TextFormatCommand));
            Panel panel = new Panel();
            panel.Controls.Add(text);
            form.Controls.Add(panel);
            // The text box becomes the listener for commands raised within the panel.
            UICommandManager.AddDocCommandListener(panel, text);
            ToolStrip bar = (ToolStrip)UICommandManager.AddControlBar(panel, new StaticCommandSet(commands));
            form.Show();
            return bar;
        }

        static ComboBox ComboOf(ToolStripItem item)
        {
            // A combo on the bar is either a ToolStripComboBox or a combo inside a control host;
            // both yield the ComboBox.
            return item is ToolStripComboBox ? ((ToolStripComboBox)item).ComboBox : (ComboBox)((ToolStripControlHost)item).Control;
        }

        [Test]
        public void BoldButtonTogglesTheBoldOfItsTextAndShowsIt()
        {
            using (Form form = new Form())
            {
                FormattedText text = new FormattedText();
                ToolStrip bar = ShowBar(form, text, TextFormatCommand.BOLD);
                ToolStripButton bold = (ToolStripButton)bar.Items[0];

                bold.PerformClick();
                // Raising Idle lets the command update run, and that sets the button's checked
                // state from the font.
                Application.RaiseIdle(EventArgs.Empty);
                Assert.IsTrue(text.Font.Bold);
                Assert.IsTrue(bold.Checked);

                // No Idle is raised after this click, so only the font is checked.
                bold.PerformClick();
                Assert.IsFalse(text.Font.Bold);
            }
        }

        [Test]
        public void FaceChosenInTheFaceNameEditIsAppliedToTheText()
        {
            using (Form form = new Form())
            {
                FormattedText text = new FormattedText();
                ToolStrip bar = ShowBar(form, text, TextFormatCommand.FACE_NAME);
                ComboBox combo = ComboOf(bar.Items[0]);
                Assert.IsInstanceOf<FaceNameEdit>(combo);

                string face = FontFamily.GenericMonospace.Name;
                // Skips the test when the monospace face is not offered or is already the text's
                // face, since selecting it would then change nothing.
                Assume.That(combo.Items.Contains(face) && face != text.Font.FontFamily.Name);
                combo.SelectedItem = face;

                Assert.AreEqual(face, text.Font.FontFamily.Name);
            }
        }

        [Test]
        public void TypedFontSizeIsReadAsPointsAndOtherTextIsRefused()
        {
            using (Form form = new Form())
            {
                FormattedText text = new FormattedText();
                ToolStrip bar = ShowBar(form, text, TextFormatCommand.FONT_SIZE);
                ComboBox combo = ComboOf(bar.Items[0]);
                float before = text.Font.Size;

                // Text that is not a number must be refused and leave the size as it was.
                combo.Text = "abc";
                SendReturn(combo);
                Assert.AreEqual(before, text.Font.Size);

                // A size typed with a comma as the decimal separator is expected to give 13.5
                // points.
                combo.Text = "13,5";
                SendReturn(combo);
                Assert.AreEqual(13.5f, text.Font.Size, 0.01f);
            }
        }

        static void SendReturn(ComboBox combo)
        {
            // OnKeyPress is protected on Control, so it is invoked through reflection with a
            // carriage return, as pressing Enter would send.
            typeof(Control).GetMethod("OnKeyPress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(combo, new object[] { new KeyPressEventArgs('\r') });
        }
    }
}
