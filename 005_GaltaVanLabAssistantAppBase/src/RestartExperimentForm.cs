/*
 * A dialog shows the pending resume experiments that ExperimentTracker.Current reports. A UI timer
 * rebuilds the list from the tracker once a second, so each entry's remaining seconds count down.
 * Selecting an entry fills the option box with the resume options available for that experiment
 * and preselects the default one. Resume, End keep results and Discard act on the selected entry
 * and then refresh at once. The refresh that finds no experiments left stops the timer and closes
 * the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Lists the experiments that stopped unfinished (ExperimentTracker's pending resume
    /// experiments) with the time left before each resumes by itself, and lets the user resume
    /// one with a chosen option, end it and keep its results, or discard it. It closes when none
    /// is left.
    /// </summary>
    public class RestartExperimentForm : Form
    {
        private readonly ListBox experimentList = new ListBox();
        private readonly ComboBox optionBox = new ComboBox();
        private readonly Button resumeButton = new Button();
        private readonly Button resultsButton = new Button();
        private readonly Button discardButton = new Button();
        private readonly Button closeButton = new Button();
        /// <summary>
        /// This is a Windows Forms timer, so Tick and therefore refresh run on the UI thread.
        /// </summary>
        private readonly Timer refreshTimer = new Timer();

        public RestartExperimentForm()
        {
            Text = LabAssistantResources.GetDefaultString("resumeExperiments");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 240);

            experimentList.SetBounds(8, 8, 300, 160);
            experimentList.Format += experimentList_Format;
            // Every change of the selected entry rebuilds the option box for it, including the
            // changes that refresh makes.
            experimentList.SelectedIndexChanged += delegate { showOptions(); };
            optionBox.SetBounds(8, 176, 300, 21);
            optionBox.DropDownStyle = ComboBoxStyle.DropDownList;
            optionBox.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                e.Value = ((ExperimentResumeOption)e.ListItem).Description;
            };
            addButton(resumeButton, "Resume", 8, resumeButton_Click);
            // Refreshing right after the action drops the handled experiment once the tracker
            // stops reporting it, and closes the form if it was the last one.
            addButton(resultsButton, "End, keep results", 40, delegate { selected().CreateResultsDocument(); refresh(); });
            addButton(discardButton, "Discard", 72, delegate { selected().Discard(); refresh(); });
            addButton(closeButton, "Close", 208, delegate { Close(); });
            CancelButton = closeButton;
            Controls.Add(experimentList);
            Controls.Add(optionBox);

            refreshTimer.Interval = 1000;
            refreshTimer.Tick += delegate { refresh(); };
        }

        private void addButton(Button button, string text, int top, EventHandler click)
        {
            button.Text = text;
            button.SetBounds(316, top, 96, 24);
            button.Click += click;
            Controls.Add(button);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Fills the list before the first tick, so the form shows its entries, or closes,
            // without waiting a second.
            refresh();
            refreshTimer.Start();
        }

        private PendingResumeExperiment selected()
        {
            // Returns null when nothing is selected; showOptions disables the action buttons in
            // that case.
            return (PendingResumeExperiment)experimentList.SelectedItem;
        }

        /// <summary>Reads the pending experiments again, keeping the selection; closes when there are none.</summary>
        private void refresh()
        {
            PendingResumeExperiment[] experiments = ExperimentTracker.Current.GetPendingResumeExperiments();
            if (experiments.Length == 0)
            {
                refreshTimer.Stop();
                Close();
                return;
            }
            object oldSelection = experimentList.SelectedItem;
            // The list is rebuilt on each call so that Format runs again and the seconds shown
            // stay current.
            experimentList.BeginUpdate();
            experimentList.Items.Clear();
            experimentList.Items.AddRange(experiments);
            // Looks up the previous selection by equality among the new items. If it is gone, or
            // nothing was selected, the first entry is selected instead.
            int index = oldSelection != null ? experimentList.Items.IndexOf(oldSelection) : -1;
            experimentList.SelectedIndex = index >= 0 ? index : 0;
            experimentList.EndUpdate();
        }

        private void experimentList_Format(object sender, ListControlConvertEventArgs e)
        {
            PendingResumeExperiment experiment = (PendingResumeExperiment)e.ListItem;
            DoubleEx timeLeft = experiment.GetAutoResumeTimeLeft();
            // Shows whole seconds by truncation, so 42.7 seconds left reads as "Title (42 s)".
            // Without a valid time, only the title is shown.
            e.Value = experiment.Title + (timeLeft.Valid ? " (" + (int)timeLeft.Value + " s)" : "");
        }

        private void showOptions()
        {
            optionBox.Items.Clear();
            PendingResumeExperiment experiment = selected();
            bool any = experiment != null;
            // Disables all three actions when nothing is selected; Resume is decided again further
            // down.
            resumeButton.Enabled = resultsButton.Enabled = discardButton.Enabled = any;
            if (!any)
                return;
            foreach (ExperimentResumeOption option in experiment.GetResumeOptions())
            {
                if (experiment.IsResumeOptionAvailable(option))
                {
                    optionBox.Items.Add(option);
                    if (option.DefaultOption)
                        optionBox.SelectedItem = option;
                }
            }
            // Falls back to the first available option when none is marked as the default.
            if (optionBox.SelectedIndex < 0 && optionBox.Items.Count > 0)
                optionBox.SelectedIndex = 0;
            // Resume needs at least one available option, while the other two actions stay enabled
            // without one.
            resumeButton.Enabled = optionBox.Items.Count > 0;
        }

        private void resumeButton_Click(object sender, EventArgs e)
        {
            // The option box always has a selection here, because Resume is enabled only when the
            // box has items, and showOptions then selects one.
            selected().Resume((ExperimentResumeOption)optionBox.SelectedItem);
            refresh();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                refreshTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
