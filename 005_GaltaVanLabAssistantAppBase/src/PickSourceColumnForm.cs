/*
 * A modal dialog wraps a PickSourceColumnControl and adds OK and Cancel buttons under it. Both
 * public constructors build the control from the caller's acceptors and pass it to one private
 * constructor. That constructor lays out the form and ties the enabled state of OK to the
 * control's ValidInput property. Callers set ChosenSource before showing the dialog and read it
 * back after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Dialog that lets the user pick a source column (or a data and coordinate column pair) of a
    /// table with a PickSourceColumnControl; OK is enabled while the choice is valid.
    /// </summary>
    public class PickSourceColumnForm : Form
    {
        private readonly PickSourceColumnControl pickControl;
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();

        public PickSourceColumnForm(TableAcceptor tableAcceptor, SingleColumnAcceptor columnAcceptor)
            : this(new PickSourceColumnControl(tableAcceptor, columnAcceptor))
        {
        }

        public PickSourceColumnForm(TableAcceptor tableAcceptor, SingleColumnAcceptor dataColumnAcceptor,
            SingleColumnAcceptor coordColumnAcceptor, ColumnPairAcceptor columnPairAcceptor)
            : this(new PickSourceColumnControl(tableAcceptor, dataColumnAcceptor, coordColumnAcceptor, columnPairAcceptor))
        {
        }

        /// <summary>
        /// The layout is computed once from the control's bounds at this point, so resizing the
        /// control later does not move the buttons.
        /// </summary>
        private PickSourceColumnForm(PickSourceColumnControl pickControl)
        {
            this.pickControl = pickControl;
            Text = LabAssistantResources.GetDefaultString("pickSourceColumn");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            pickControl.Location = new Point(8, 8);
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            // The buttons sit 8 px below the control, right-aligned with its right edge and 6 px
            // apart. For a control whose Right is 400, Cancel's left edge is 400 minus its width,
            // and OK ends 6 px left of Cancel.
            int buttonsTop = pickControl.Bottom + 8;
            cancelButton.Location = new Point(pickControl.Right - cancelButton.Width, buttonsTop);
            okButton.Location = new Point(cancelButton.Left - okButton.Width - 6, buttonsTop);
            Controls.Add(pickControl);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // Leaves an 8 px margin to the right of the control and below the buttons.
            ClientSize = new Size(pickControl.Right + 8, buttonsTop + okButton.Height + 8);

            // The initial state is set before subscribing, because ValueChanged reports only later
            // changes and not the current value.
            okButton.Enabled = pickControl.ValidInput.Value;
            pickControl.ValidInput.ValueChanged += validInput_ValueChanged;
        }

        public SourceColumnSelector.SourceColumn ChosenSource
        {
            get { return pickControl.ChosenSource; }
            set { pickControl.ChosenSource = value; }
        }

        private void validInput_ValueChanged(object sender, EventArgs<bool> e)
        {
            okButton.Enabled = e.NewValue;
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches the form's handler from the control's ValidInput before the base class
            // disposes the controls.
            if (disposing)
                pickControl.ValidInput.ValueChanged -= validInput_ValueChanged;
            base.Dispose(disposing);
        }
    }
}
