/*
 * A dialog builds one row for each com port that the configurator reports. Each row has a label
 * with the port's name and a drop-down list whose first item is a placeholder for no protocol,
 * followed by every available protocol. Each box starts on the port's current protocol, and that
 * starting choice is kept per port. Commit, which the caller runs after the dialog closes with OK,
 * compares every box with its starting choice. It writes only the ports that differ and then calls
 * RetryConnect once if anything was written.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Sets the protocol of each com port of a device and experiment server: one row a port (its
    /// name and a list of the server's protocols, or none). Commit writes the changed ports to the
    /// server and has it connect its devices again.
    /// </summary>
    public class PortSettingsForm : Form
    {
        /// <summary>
        /// The placeholder is a string, not a protocol, so Commit's cast with as turns it into null
        /// and clears that port's setting.
        /// </summary>
        private const string NoProtocol = "(none)";

        private readonly IDeviceAndExperimentServerConfigurator configurator;
        /// <summary>
        /// Both tables are keyed by the boxed port number; Commit walks portBoxes and looks up the
        /// same key in originalChoices.
        /// </summary>
        private readonly Hashtable portBoxes = new Hashtable();
        private readonly Hashtable originalChoices = new Hashtable();

        public PortSettingsForm(IDeviceAndExperimentServerConfigurator configurator)
        {
            this.configurator = configurator;
            Text = LabAssistantResources.GetDefaultString("portSettings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            ComPortProtocol[] protocols = configurator.GetAvailableComPortProtocols();
            int top = 8;
            foreach (int port in configurator.GetAvailableComPorts())
            {
                Label label = new Label();
                label.Text = configurator.GetPortName(port).ToString();
                label.SetBounds(8, top + 3, 120, 16);
                ComboBox box = new ComboBox();
                box.DropDownStyle = ComboBoxStyle.DropDownList;
                box.SetBounds(132, top, 200, 21);
                box.Items.Add(NoProtocol);
                foreach (ComPortProtocol protocol in protocols)
                    box.Items.Add(protocol);
                object current = configurator.ComPortSettings[port];
                box.SelectedItem = current ?? NoProtocol;
                // If the current protocol is not among the items, setting SelectedItem leaves
                // nothing selected, and the row falls back to the placeholder.
                if (box.SelectedIndex < 0)
                    box.SelectedIndex = 0;
                // Stores the box's actual selection, so a fallback to the placeholder counts as
                // the starting choice and Commit does not write it.
                originalChoices[port] = box.SelectedItem;
                portBoxes[port] = box;
                Controls.Add(label);
                Controls.Add(box);
                top += 28;
            }

            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.SetBounds(176, top + 8, 75, 24);
            okButton.DialogResult = DialogResult.OK;
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.SetBounds(257, top + 8, 75, 24);
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // Rows are 28 px apart starting at top 8. With three ports, top ends at 92, the
            // buttons sit at 100 and the client area is 132 px high.
            ClientSize = new Size(340, top + 40);
        }

        /// <summary>Writes the ports whose protocol the user changed and lets the server connect again.</summary>
        public void Commit()
        {
            bool changed = false;
            foreach (DictionaryEntry entry in portBoxes)
            {
                int port = (int)entry.Key;
                object choice = ((ComboBox)entry.Value).SelectedItem;
                // Uses Equals rather than reference comparison, so picking the same protocol again
                // after changing it writes nothing.
                if (!Equals(choice, originalChoices[port]))
                {
                    configurator.ComPortSettings[port] = choice as ComPortProtocol;
                    changed = true;
                }
            }
            if (changed)
                configurator.RetryConnect();
        }
    }
}
