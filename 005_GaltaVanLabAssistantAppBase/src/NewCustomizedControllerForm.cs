/*
 * Lets the user pick, in a modal dialog, the built-in experiment controller that a new customized
 * controller is based on. The list holds the base controller infos, shows each one by its Name,
 * and shows the selected one's Description below. OK is enabled only while a controller is
 * selected. The caller reads the choice through getSelectedController after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Lets the user choose the built-in experiment controller that a new customized controller
    /// starts from.
    /// </summary>
    public class NewCustomizedControllerForm : Form
    {
        private readonly ListBox controllerList = new ListBox();
        private readonly Label descriptionLabel = new Label();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();

        public NewCustomizedControllerForm()
        {
            Text = LabAssistantResources.GetDefaultString("newCustomizedController");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 260);

            controllerList.SetBounds(8, 8, 344, 160);
            // The items are ExperimentControllerInfo objects, so this handler supplies each one's
            // display text.
            controllerList.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                e.Value = ((ExperimentControllerInfo)e.ListItem).Name;
            };
            // Clearing the selection also clears the description and disables OK.
            controllerList.SelectedIndexChanged += delegate
            {
                ExperimentControllerInfo info = getSelectedController();
                descriptionLabel.Text = info != null ? info.Description : "";
                okButton.Enabled = info != null;
            };
            // The items are added after the handlers are attached, so they are shown through the
            // Format handler.
            controllerList.Items.AddRange(ExperimentControllerClientManager.GetBaseControllerInfos());
            descriptionLabel.SetBounds(8, 176, 344, 44);
            okButton.Text = "OK";
            okButton.SetBounds(196, 228, 75, 24);
            // OK closes the dialog by its own DialogResult, and it is enabled only with a
            // selection, so after OK getSelectedController returns a controller.
            okButton.DialogResult = DialogResult.OK;
            okButton.Enabled = false;
            cancelButton.Text = "Cancel";
            cancelButton.SetBounds(277, 228, 75, 24);
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(controllerList);
            Controls.Add(descriptionLabel);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>The chosen controller; null when none is chosen.</summary>
        public ExperimentControllerInfo getSelectedController()
        {
            return (ExperimentControllerInfo)controllerList.SelectedItem;
        }
    }
}
