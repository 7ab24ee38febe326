/*
 * Turns a text box into a command line with a history of entered lines. OnKeyDown sends Enter,
 * Tab, Up and Down to private helpers, and every other key takes the normal text box path. Enter
 * keeps non-empty lines in a list and moves a cursor to one past the newest entry. Up and Down
 * move that cursor and copy the entry into the text, and the slot past the end stands for an empty
 * line. Tab asks a single delegate, not an event, for the completed line.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    public delegate void ProcessCommandEventHandler(object sender, ProcessCommandEventArgs e);

    /// <summary>Gives the completion of a partly typed command line, or null for none.</summary>
    public delegate string AutocompleteCommandEventHandler(object sender, string command);

    /// <summary>A command line entered in a <see cref="CommandEdit"/>.</summary>
    public class ProcessCommandEventArgs : EventArgs
    {
        public readonly string line;

        public ProcessCommandEventArgs(string line)
        {
            this.line = line;
        }
    }

    /// <summary>
    /// A one-line edit for typed commands: Enter hands the line on (ProcessCommand) and clears
    /// the edit, Tab completes the line through AutocompleteCommand, and the Up and Down keys go
    /// through the lines entered before.
    /// </summary>
    public class CommandEdit : TextBox
    {
        private readonly List<string> history = new List<string>();
        /// <summary>
        /// Ranges from 0 to history.Count, where Count stands for the blank line after the newest
        /// entry. With entries "a" and "b" and the index at 2, Up recalls 1 and shows "b". Down
        /// from 2 asks for 3 and is ignored.
        /// </summary>
        private int historyIndex;
        private AutocompleteCommandEventHandler autocompleteCommand;

        public event ProcessCommandEventHandler ProcessCommand;

        public AutocompleteCommandEventHandler AutocompleteCommand
        {
            get { return autocompleteCommand; }
            set { autocompleteCommand = value; }
        }

        /// <summary>
        /// Reporting these keys as input keys keeps the form from taking them as dialog keys, so
        /// OnKeyDown receives them.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Tab || keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Enter)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyData)
            {
                case Keys.Enter:
                    Enter();
                    break;
                case Keys.Tab:
                    Complete();
                    break;
                case Keys.Up:
                    Recall(historyIndex - 1);
                    break;
                case Keys.Down:
                    Recall(historyIndex + 1);
                    break;
                default:
                    base.OnKeyDown(e);
                    return;
            }
            // Marking the key handled and suppressing its KeyPress keeps the base text box from
            // acting on it as well.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void Enter()
        {
            string line = Text;
            // An empty line is still handed on to ProcessCommand but is not kept in the history.
            if (line.Length > 0)
                history.Add(line);
            // Every Enter resets browsing to the blank slot past the newest entry, even after
            // recalling an older one.
            historyIndex = history.Count;
            // The text is cleared before the handler runs, so a handler that sets Text keeps its
            // own value.
            Text = "";
            // The delegate is copied to a local so the null check and the call see the same
            // handler.
            ProcessCommandEventHandler handler = ProcessCommand;
            if (handler != null)
                handler(this, new ProcessCommandEventArgs(line));
        }

        private void Complete()
        {
            if (autocompleteCommand == null)
                return;
            string completed = autocompleteCommand(this, Text);
            // A null answer means no completion and leaves the text as typed. Otherwise the caret
            // goes to the end of the new text.
            if (completed != null)
            {
                Text = completed;
                SelectionStart = Text.Length;
            }
        }

        private void Recall(int index)
        {
            // An out-of-range index changes nothing, so Up at the oldest entry and Down at the
            // blank line are ignored.
            if (index < 0 || index > history.Count)
                return;
            historyIndex = index;
            Text = index < history.Count ? history[index] : "";
            SelectionStart = Text.Length;
        }
    }
}
