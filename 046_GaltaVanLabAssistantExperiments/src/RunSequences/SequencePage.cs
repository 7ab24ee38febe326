/*
 * Shows one run sequence side by side: the sequence editor, its buttons and a live panel for the
 * running entry on the left, and the sequence settings on the right. Two references are kept:
 * m_sequence is the live sequence, and m_editSequence is the same object unless UpdateMode is
 * Apply, in which case it is a clone that Apply sends to the cache and Cancel or an outside change
 * resets. UpdateSequenceCursors brings the editor in line with execution state and refreshes the
 * active-entry panel, whose one-second timer then keeps polling the executor while an entry runs.
 * Communication exceptions while polling, skipping or applying are swallowed; all others are
 * rethrown.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.RunSequences;


namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
    internal partial class SequencePage : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Starts with the edit sequence equal to the live sequence. The apply/cancel panel is
        /// shown here only if the field's initial update mode is already Apply.
        /// </summary>
        internal SequencePage(ExperimentSequencesEditor owner, RunSequence sequence)
        {
            InitializeComponent();

            m_owner = owner;

            m_sequence = sequence;
            m_editSequence = sequence;
            // Lets an outside change to the live sequence discard pending edits when in Apply
            // mode.
            m_sequence.SequenceChanged += sequence_SequenceChanged;

            // Full validation is the resting state; applyButton_Click switches to Partial only for
            // the length of one apply.
            m_validationStateProvider = new ValidationStateProvider(m_owner.ErrorProvider);
            m_validationStateProvider.ValidationType = ValidationType.Full;
            sequenceSettingsControl.ValidationStateProvider = m_validationStateProvider;

            m_sequencesCache = m_owner.SequencesCache;
            m_sequencesCache.PropertyChanged += sequencesCache_PropertyChanged;
            sequenceSettingsControl.OperandsProvider = m_owner.SequencesCache.OperandsProvider;

            runSequenceControl.EditSequence = sequence;

            applyCancelPanel.Visible = m_updateMode == SettingsUpdateMode.Apply;

            // Splitter centering waits until the split control has a handle so that its Width is
            // the real one; the handler detaches itself after the first call.
            sequenceSplitControl.HandleCreated += sequenceSettingsControl_Load;
            // Caps the waiting message at twice the label's design height, e.g. 13 px gives 26 px,
            // about two text lines.
            m_maxWaitingHeight = 2 * waitingMessageLabel.Height;
        }

        protected override void ScaleControl(
            System.Drawing.SizeF factor,
            BoundsSpecified specified)
        {
            base.ScaleControl(factor, specified);
            // Recomputed after scaling because the label's height changes with the scale factor.
            m_maxWaitingHeight = 2 * waitingMessageLabel.Height;
        }

        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                // Detaches from the shared cache, which would otherwise hold a reference to this
                // page through the event.
                m_sequencesCache.PropertyChanged -= sequencesCache_PropertyChanged;
                
                if (components != null)
                    components.Dispose();
            }
            
            base.Dispose (disposing);
        }

        /// <summary>
        /// Synchronises the editor with the cache's cursors: marks the editor as executing when an
        /// executor set exists, shows a single cursor, and makes the editor read-only when several
        /// cursors run the sequence.
        /// </summary>
        internal void UpdateSequenceCursors()
        {
            bool isExecutorSetCreated =
                m_owner.SequencesCache != null &&
                m_owner.SequencesCache.SequenceExecutorSet != null;
            runSequenceControl.IsExecuting = isExecutorSetCreated;

            SequenceId sequenceId = m_sequence.SequenceId;
            SequenceCursor[] cursors = m_owner.SequencesCache.GetCursors(sequenceId);
            m_owner.SequencesCache.GetExecutors(sequenceId);

            // Only relevant when editing a clone: each cursor checks whether the pending edits can
            // be applied at its position, and if any cursor rejects them the clone is reset from
            // the live sequence.
            if (m_sequence != m_editSequence)
            {
                foreach (SequenceCursor cursor in cursors)
                {
                    if (!(SequenceExecutorSet.ValidateSequenceChange(
                        m_sequence, m_editSequence, cursor)))
                    {
                        m_editSequence.Assign(m_sequence, false);
                    }
                }
            }

            // With exactly one cursor the editor highlights it; with none or several it shows no
            // cursor.
            if( cursors.Length == 1 )
            {
                SequenceCursor cursor = 
                    TranslateCursor( cursors[0], m_editSequence, m_sequence );
                runSequenceControl.SequenceCursor = cursor;
            }
            else
            {
                runSequenceControl.SequenceCursor = null;
            }

            UpdateActiveEntryPanel();
            runSequenceControl.IsReadOnly = IsReadOnly || cursors.Length > 1;
        }

        /// <summary>
        /// One fifth of the "(more)" label's height, truncated, e.g. 13 px gives 2 px.
        /// </summary>
        int MoreLabelGap
        {
            get { return (int)( moreLabel.Height * 0.2); }
        }

        /// <summary>
        /// The panel is shown only when exactly one executor exists and its first cursor has not
        /// reached the end; this assumes the cache returns at least one cursor whenever it returns
        /// one executor.
        /// </summary>
        private void UpdateActiveEntryPanel()
        {
            try
            {
                SequenceExecutor[] executors = m_owner.SequencesCache.GetExecutors(m_sequence.SequenceId);

                bool activeEntryPanelVisible = false;
                if (executors.Length == 1)
                {
                    SequenceCursor[] cursors = m_owner.SequencesCache.GetCursors(m_sequence.SequenceId);

                    if (!cursors[0].EndReached)
                    {
                        activeEntryPanelVisible = true;
                        SequenceExecutor executor = executors[0];

                        SequenceExecutionState executionState = executor.GetExecutionState();
                        StringBuilder waitingMessage = new StringBuilder();

                        string statusMessage = "";
                        
                        if (executionState != null)
                        {
                            // Both labels get the elapsed time first; the time-left label is
                            // overwritten after the item loop.
                            elapsedTimeValueLabel.Text =
                                timeLeftValueLabel.Text =
                                NumberConvert.DoubleToString(executionState.ElapsedTime.TotalSeconds, "## h ## m ## s");

                            // Chooses between singular and plural headings.
                            bool multipleItems = (executionState.ItemStates.Count > 1);

                            // For WaitAny the shown time left is the smallest item estimate; for
                            // WaitAll and Action it is the largest. E.g. estimates of 30 s and 90
                            // s give 30 s for WaitAny and 90 s otherwise.
                            bool allConditions = true;
                            switch (executionState.EntryType)
                            {
                                case SequenceEntryType.WaitAnyCondition:
                                    waitingLabel.Text =
                                        (multipleItems) ? "Waiting any condition:" : "Waiting for condition:";
                                    allConditions = false;
                                    break;
                                case SequenceEntryType.WaitAllConditions:
                                    waitingLabel.Text =
                                        (multipleItems) ? "Waiting for all conditions:" : "Waiting for condition:";
                                    break;
                                case SequenceEntryType.Action:
                                    waitingLabel.Text =
                                        (multipleItems) ? "Performing actions:" : "Performing action:";
                                    break;
                            }

                            if (executionState.EntryType == SequenceEntryType.Action)
                            {
                                statusLabel.Text = "Action status:\r\n(partial)";
                            }
                            else
                            {
                                statusLabel.Text = "Condition status:\r\n(partial)";
                            }

                            // diff holds the chosen estimate and statusMessage the status of the
                            // item that supplied it; comparisons are strict, so on a tie the
                            // earlier item wins.
                            TimeSpan? diff = null;
                            bool unknownTimeLeft = false;
                            foreach (ItemExecutionState itemState in executionState.ItemStates)
                            {
                                // Descriptions are joined with the RTF line-break control word so
                                // each item gets its own line in the rich-text label.
                                if (waitingMessage.Length > 0)
                                    waitingMessage.Append("\\line ");
                                waitingMessage.Append(itemState.Description);

                                TimeSpan? timeLeft = itemState.EstimatedTimeLeft;
                                if (timeLeft != null)
                                {
                                    if (diff != null)
                                    {
                                        if (allConditions)
                                        {
                                            if (timeLeft > diff)
                                            {
                                                statusMessage = itemState.Status;
                                                diff = timeLeft;
                                            }
                                        }
                                        else
                                        {
                                            if (timeLeft < diff)
                                            {
                                                statusMessage = itemState.Status;
                                                diff = timeLeft;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        diff = timeLeft;
                                        statusMessage = itemState.Status;
                                    }
                                }
                                else
                                {
                                    // An item without an estimate supplies the status only if none
                                    // is set yet, and makes the overall time left unknown.
                                    if (String.IsNullOrEmpty(statusMessage))
                                        statusMessage = itemState.Status;
                                    unknownTimeLeft = true;
                                }
                            }

                            // A time left is shown only when every item had an estimate.
                            if (diff != null && !unknownTimeLeft)
                            {
                                timeLeftValueLabel.Text =
                                    NumberConvert.DoubleToString(diff.Value.TotalSeconds, "## h ## m ## s");
                            }
                            else
                            {
                                timeLeftValueLabel.Text = "N/A";
                            }
                        }
                        else
                        {
                            // No execution state yet: every field shows a placeholder and the
                            // heading is blank.
                            timeLeftValueLabel.Text = "N/A";
                            elapsedTimeValueLabel.Text = "N/A";
                            statusLabel.Text = "Status:";
                            waitingLabel.Text = "";
                        }

                        waitingMessageLabel.RTF = waitingMessage.ToString();

                        // The message label grows to fit its text up to the cap; taller text is
                        // clipped and "(more)" is shown below it.
                        System.Drawing.Size textSize = waitingMessageLabel.CalculateTextSize();
                        int newWaitingMessageLabelHeight = textSize.Height;
                        bool showMoreLabel = false;

                        if (textSize.Height > m_maxWaitingHeight)
                        {
                            newWaitingMessageLabelHeight = m_maxWaitingHeight;
                            showMoreLabel = true;
                        }

                        // E.g. label now 13 px, text needs 39 px, cap 26 px: new height 26 and
                        // delta 13; if "(more)" was hidden, its 13 px height plus the 2 px gap are
                        // added, giving 28, by which both panels grow.
                        int heightDelta = newWaitingMessageLabelHeight - waitingMessageLabel.Height;
                        if (showMoreLabel != m_moreLabelVisible)
                        {
                            if (showMoreLabel)
                                heightDelta += moreLabel.Height + MoreLabelGap;
                            else
                                heightDelta -= moreLabel.Height + MoreLabelGap;
                        }
                            
                        waitingMessageLabel.Height = newWaitingMessageLabelHeight;
                        waitingPanel.Height += heightDelta;
                        moreLabel.Top = waitingMessageLabel.Bottom + MoreLabelGap;
                        activeEntryPanel.Height += heightDelta;
                        moreLabel.Visible = showMoreLabel;
                        m_moreLabelVisible = showMoreLabel;
                        // An empty status is shown as "N/A".
                        if (String.IsNullOrEmpty(statusMessage))
                            statusMessage = "N/A";
                        statusMessageLabel.Text = statusMessage;
                        skipButton.Enabled = executor.CanSkip;
                    }
                }

                // Polling stops once the entry ends or the executor count is no longer one; a
                // later UpdateSequenceCursors call can start it again.
                activeEntryTimer.Enabled = activeEntryPanelVisible;
                activeEntryPanel.Visible = activeEntryPanelVisible;
            }
            catch (Exception x)
            {
                // Communication failures leave the panel as it was; any other exception
                // propagates.
                if( !ExceptionManager.IsCommunicationException( x ) )
                    throw;
            }
        }

        private SequenceCursor TranslateCursor(
            SequenceCursor sequenceCursor,
            RunSequence editSequence,
            RunSequence srcSequence)
        {
            return sequenceCursor;
        }

        /// <summary>
        /// Drops the pending edits by copying the live sequence into the edit copy.
        /// </summary>
        private void cancelButton_Click(object sender, System.EventArgs e)
        {
            m_editSequence.Assign(m_sequence, false);
            applyButton.Enabled = false;
            cancelButton.Enabled = false;
        }

        /// <summary>
        /// Validates the edit copy against the operands of the cache's current sequence set and
        /// shows the errors on the settings control in Partial mode. With no errors the changes go
        /// to the cache; if the cache rejects them the edits are rolled back and its errors
        /// reported, and in both cases the buttons are disabled. Validation errors leave edits and
        /// buttons as they are so the user can correct them.
        /// </summary>
        private void applyButton_Click(object sender, System.EventArgs e)
        {
            try
            {
                ValidationErrors errors =
                    m_editSequence.Validate(
                    m_owner.SequencesCache.RunSequenceSet.OperandsProvider);
                m_validationStateProvider.CurrentErrors =
                    new ValidationErrorsContainer(m_editSequence, errors);
                m_validationStateProvider.ValidationType = ValidationType.Partial;
                try
                {
                    string errorMessage = null;

                    // Revalidating only enabled, visible children makes their validators show the
                    // errors just stored.
                    sequenceSettingsControl.ValidateChildren(
                        ValidationConstraints.Enabled | ValidationConstraints.Visible);

                    if (!errors.HasAnyError)
                    {
                        try
                        {
                            m_owner.SequencesCache.ApplySequenceChanges(m_editSequence);
                        }
                        catch (RunSequenceException x)
                        {
                            m_editSequence.Assign(m_sequence, false);
                            errorMessage = x.Errors.GetFullErrorString();
                        }
                        applyButton.Enabled = false;
                        cancelButton.Enabled = false;
                    }
                    else
                    {
                        errorMessage = errors.GetFullErrorString();
                    }

                    if (errorMessage != null)
                    {
                        MessageBox.Show(this,
                            String.Format(CultureInfo.CurrentCulture,
                            "It is not possible to apply the changes due to the following errors in the run sequence: \r\n\r\n{0}",
                            errorMessage), LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                finally
                {
                    // Restored in finally so an exception cannot leave the provider in Partial
                    // mode.
                    m_validationStateProvider.ValidationType = ValidationType.Full;
                }
            }
            catch (Exception x)
            {
                if( !ExceptionManager.IsCommunicationException( x ) )
                    throw;
            }
        }

        void sequencesCache_PropertyChanged(
            object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new sequence set brings a new operands provider, which the settings control must
            // use.
            if (e.PropertyName == "RunSequenceSet")
                sequenceSettingsControl.OperandsProvider = m_sequencesCache.OperandsProvider;
        }

        /// <summary>
        /// Attached to the split control's HandleCreated, not to a load event; the sender is the
        /// split control.
        /// </summary>
        private void sequenceSettingsControl_Load(object sender, EventArgs e)
        {
            DevExpress.XtraEditors.SplitContainerControl sequenceSplitControl =
                (DevExpress.XtraEditors.SplitContainerControl)sender;
            
            sequenceSplitControl.SplitterPosition =
                sequenceSplitControl.Width / 2;
            sequenceSplitControl.HandleCreated -= sequenceSettingsControl_Load;
        }

        /// <summary>
        /// Passes through to the settings control and is hidden from the designer.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable( false )]
        public bool EnableAddOperand
        {
            get { return sequenceSettingsControl.EnableAddOperand; }
            set { sequenceSettingsControl.EnableAddOperand = value; }
        }

        /// <summary>
        /// Re-raised from the settings control with this page as the sender.
        /// </summary>
        internal event EventHandler AddOperandClick;

        /// <summary>
        /// Sets the page and both child controls; UpdateSequenceCursors can still force the editor
        /// read-only when several cursors exist.
        /// </summary>
        public bool IsReadOnly
        {
            get { return m_isReadOnly; }
            set
            {
                m_isReadOnly = value;
                runSequenceControl.IsReadOnly = value;
                sequenceSettingsControl.IsReadOnly = value;
            }
        }

        /// <summary>
        /// Switching to Apply edits a clone that the editor shows against the live sequence as its
        /// base, with Apply and Cancel disabled until the clone changes. Switching away drops the
        /// clone, and the editor edits the live sequence directly.
        /// </summary>
        internal SettingsUpdateMode UpdateMode
        {
            get { return m_updateMode; }
            set
            {
                if (m_updateMode != value)
                {
                    m_updateMode = value;

                    // The handler leaves the old edit sequence first so a discarded clone can no
                    // longer enable the buttons.
                    if (m_editSequence != null)
                        m_editSequence.SequenceChanged -= editSequence_SequenceChanged;

                    if (m_updateMode == SettingsUpdateMode.Apply)
                    {
                        m_editSequence = m_sequence.Clone(false);
                        runSequenceControl.EditSequence = m_editSequence;
                        runSequenceControl.BaseSequence = m_sequence;

                        m_editSequence.SequenceChanged += editSequence_SequenceChanged;

                        applyButton.Enabled = false;
                        cancelButton.Enabled = false;
                        applyCancelPanel.Visible = true;
                    }
                    else
                    {
                        m_editSequence = m_sequence;
                        runSequenceControl.EditSequence = m_editSequence;
                        runSequenceControl.BaseSequence = null;
                    }
                }
            }
        }

        /// <summary>
        /// Any change to the clone enables Apply and Cancel.
        /// </summary>
        void editSequence_SequenceChanged(object sender, System.EventArgs e)
        {
            if (m_updateMode == SettingsUpdateMode.Apply)
            {
                applyButton.Enabled = true;
                cancelButton.Enabled = true;
            }
        }

        /// <summary>
        /// A change to the live sequence overwrites pending edits, so the buttons are disabled
        /// again.
        /// </summary>
        private void sequence_SequenceChanged(object sender, EventArgs e)
        {
            if (m_updateMode == SettingsUpdateMode.Apply)
            {
                m_editSequence.Assign(m_sequence, false);
                applyButton.Enabled = false;
                cancelButton.Enabled = false;
            }
        }

        private void sequenceSettingsControl_AddOperandClick(object sender, EventArgs e)
        {
            if (AddOperandClick != null )
                AddOperandClick(this, e);
        }

        private void activeEntryTimer_Tick(object sender, EventArgs e)
        {
            UpdateActiveEntryPanel();
        }

        /// <summary>
        /// Advances the single executor to its next entry; the panel reflects it on the next timer
        /// tick.
        /// </summary>
        private void skipButton_Click(object sender, EventArgs e)
        {
            try
            {
                SequenceExecutor[] executors = m_owner.SequencesCache.GetExecutors(m_sequence.SequenceId);

                if (executors.Length == 1)
                {
                    executors[0].StepToNext();
                }
            }
            catch (Exception x)
            {
                if (!ExceptionManager.IsCommunicationException(x))
                    throw;
            }
        }

        /// <summary>
        /// Starts true because "(more)" is visible at design time, so the first height delta
        /// removes its space when it is not needed.
        /// </summary>
        private bool m_moreLabelVisible = true;
        private ExperimentSequencesEditor m_owner;
        private RunSequencesClientCache m_sequencesCache;
        /// <summary>
        /// The live sequence shown on this page.
        /// </summary>
        internal RunSequence m_sequence;
        /// <summary>
        /// Either the live sequence itself or, in Apply mode, its editable clone.
        /// </summary>
        internal RunSequence m_editSequence;
        private ValidationStateProvider m_validationStateProvider;

        private SettingsUpdateMode m_updateMode;
        /// <summary>
        /// Height cap for the waiting message label in pixels.
        /// </summary>
        private int m_maxWaitingHeight;
        private bool m_isReadOnly;
    }
}
