/*
 * Shows who is logged in and lets this client's user level be picked from a fixed list. The
 * constructor builds two label-and-control rows through addRow and selects the stored level.
 * okButton_Click maps the chosen list index back to a level and saves it only if it changed, after
 * the static validator allows it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// The user information dialog: who is logged in, and the user level of this client, which OK
    /// saves. A change of the level is first put to UserLevelValidator, where a program sets one (the
    /// embedded panel asks for its system password); a refused change keeps the dialog open.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Parallel to levelNames: the combo box index of a name is also its index here, so the two
        /// arrays must keep the same order and length.
        /// </summary>
        private static readonly UserLevel[] levels =
            { UserLevel.Normal, UserLevel.Experimentalist, UserLevel.Expert, UserLevel.SystemManager };
        private static readonly string[] levelNames = { "Normal", "Experimentalist", "Expert", "System manager" };
        private static IUserLevelValidator userLevelValidator;

        private readonly ComboBox levelBox = new ComboBox();

        public SettingsForm()
        {
            Text = LabAssistantResources.GetDefaultString("userInformation");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 104);
            UserContext user = LoginManager.CurrentUser;
            addRow("User:", new Label(), user == null ? "(nobody is logged in)" : user.FullName + " (" + user.LoginName + ")", 8);
            levelBox.DropDownStyle = ComboBoxStyle.DropDownList;
            levelBox.Items.AddRange(levelNames);
            // A stored level missing from the array gives IndexOf -1, which Math.Max turns into 0,
            // so Normal is shown.
            levelBox.SelectedIndex = Math.Max(0, Array.IndexOf(levels, LabAssistantSettings.UserLevel));
            addRow("User level:", levelBox, null, 36);
            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.SetBounds(132, 72, 75, 24);
            okButton.Click += okButton_Click;
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.SetBounds(215, 72, 75, 24);
            // Cancel closes through its DialogResult, but OK has none set, so the click handler
            // decides whether the dialog closes.
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void addRow(string text, Control control, string value, int top)
        {
            Label label = new Label();
            label.Text = text;
            // The label is placed 3 pixels lower so its text lines up with the 20-pixel-high
            // control beside it.
            label.SetBounds(8, top + 3, 110, 16);
            control.SetBounds(120, top, 170, 20);
            // For the level row, value is null, so the combo box keeps the items and selection set
            // before the call.
            if (value != null)
                control.Text = value;
            Controls.Add(label);
            Controls.Add(control);
        }

        /// <summary>Asked before the user level is changed; none lets every change through.</summary>
        public static IUserLevelValidator UserLevelValidator
        {
            get { return userLevelValidator; }
            set { userLevelValidator = value; }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // SelectedIndex is at least 0 here because the constructor sets it and a DropDownList
            // cannot be cleared by typing.
            UserLevel level = levels[levelBox.SelectedIndex];
            if (level != LabAssistantSettings.UserLevel)
            {
                // Returning without setting DialogResult leaves the dialog open, and the level is
                // not saved.
                if (userLevelValidator != null && !userLevelValidator.CanChangeUserLevel(level))
                    return;
                LabAssistantSettings.SaveUserLevel(level);
            }
            DialogResult = DialogResult.OK;
        }
    }
}
