/*
 * Shows and edits the entry selected in a RunSequenceEditor, with one generated group panel per
 * action or condition of that entry. Setting SequenceEditor subscribes to the editor's events, and
 * a selection change runs UpdateSelection. UpdateSelection assigns Actions or Conditions, whose
 * setters rebuild entryPanel through LayoutEntries. The constructor takes the designer's entry
 * template group out of view, and each SettingsEditorPanel copies its bounds and properties. All
 * panels share one operand popup checklist, which is refilled and set from the panel's item before
 * it opens. Edits replace items in the shared collection inside a local change token, and the
 * collection's ListChanged event lays the panels out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    using GaltaVan.ComponentModel;
    using DevExpress.XtraEditors.Repository;
    using DevExpress.XtraEditors.Controls;
    using DevExpress.XtraEditors;
    using GaltaVan.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using DevExpress.XtraEditors.DXErrorProvider;
    using System.Collections.ObjectModel;

	public partial class SequenceSettingsControl : UserControl
    {
        public SequenceSettingsControl()
        {
            this.InitializeComponent();

            m_popupBounds = operandsPopupContainer.Bounds;

            // Removes every designer-placed child, including the entry template group and the
            // popup container, so entryPanel starts empty. The template controls stay alive as
            // patterns, and LayoutEntries adds back only what the current selection needs.
            entryPanel.Controls.Clear();

            // These three designer controls are reused by every layout. LayoutEntries detaches
            // them before disposing all other children of entryPanel, so they survive each
            // rebuild.
            m_staticControls = new Control[] { newConditionButton, repeatSettingsGroup, conditionSettingsGroup };

            // The radio items carry EventMonitorWaitType values, so the EditValue bindings to
            // WaitType exchange enum values directly with the bound entry.
            repeatRadioGroup.Properties.Items[0].Value = EventMonitorWaitType.WaitWhileAll;
            repeatRadioGroup.Properties.Items[1].Value = EventMonitorWaitType.WaitWhileAny;
            conditionsRadioGroup.Properties.Items[0].Value = EventMonitorWaitType.WaitWhileAll;
            conditionsRadioGroup.Properties.Items[1].Value = EventMonitorWaitType.WaitWhileAny;
        }

        /// <summary>
        /// Moves the four event subscriptions from the old editor to the new one, then adopts the
        /// new editor's EditSequence. Assigning null only unsubscribes and leaves RunSequence as it
        /// was.
        /// </summary>
        public RunSequenceEditor SequenceEditor
        {
            get { return m_sequenceEditor; }
            set
            {
                if (m_sequenceEditor != value)
                {
                    if (m_sequenceEditor != null)
                    {
                        m_sequenceEditor.SelectionChanged -= sequenceEditor_SelectionChanged;
                        m_sequenceEditor.SelectionChanging -= m_sequenceEditor_SelectionChanging;
                        m_sequenceEditor.SequenceCursorChanged -= sequenceEditor_SequenceCursorChanged;
                        m_sequenceEditor.RunSequenceChanged -= sequenceEditor_RunSequenceChanged;
                    }

                    m_sequenceEditor = value;

                    if (m_sequenceEditor != null)
                    {
                        m_sequenceEditor.SelectionChanged += sequenceEditor_SelectionChanged;
                        m_sequenceEditor.SelectionChanging += new CancelEventHandler(m_sequenceEditor_SelectionChanging);
                        m_sequenceEditor.SequenceCursorChanged += sequenceEditor_SequenceCursorChanged;
                        m_sequenceEditor.RunSequenceChanged += new EventHandler(sequenceEditor_RunSequenceChanged);

                        // This must come after the m_sequenceEditor assignment, because the
                        // RunSequence setter throws unless the value equals the attached editor's
                        // EditSequence.
                        RunSequence = m_sequenceEditor.EditSequence;
                    }


                }
            }
        }

        /// <summary>
        /// Item panels read CurrentErrors from this provider while validating an editable control,
        /// and pass it to the settings editors they create. It should be assigned before such
        /// validation runs.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IValidationStateProvider ValidationStateProvider
        {
            get { return m_validationStateProvider; }
            set
            {
                m_validationStateProvider = value;
            }
        }

        /// <summary>
        /// Only a sequence equal to the attached editor's EditSequence is accepted. A change moves
        /// the SequenceChanged subscription and refills the operand checklist.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RunSequence RunSequence
        {
            get { return m_runSequence; }
            set
            {
                if (m_runSequence != value)
                {
                    if (m_sequenceEditor != null && value != m_sequenceEditor.EditSequence)
                        throw new InvalidOperationException("The assigned RunSequence must match the RunSequence of the associated RunSequenceControl.");

                    if (m_runSequence != null)
                    { 
                        m_runSequence.SequenceChanged -= runSequence_SequenceChanged; 
                    }

                    m_runSequence = value;

                    if (m_runSequence != null)
                    {
                        m_runSequence.SequenceChanged += runSequence_SequenceChanged;
                    }


                    // InitOperandsCombo does nothing when the new value is null, so in that case
                    // the checklist keeps its previous items.
                    InitOperandsCombo();
                }
            }
        }

        /// <summary>
        /// Supplies the operands offered in the shared popup, and is passed to item validation and
        /// to the settings editors. When it is null, the checklist is refilled empty. Changing it
        /// does not refill the list until the next popup or RunSequence change.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ISequenceOperandsProvider OperandsProvider
        {
            get
            {
                return m_operandsProvider;
            }
            set
            {
                if (m_operandsProvider != value)
                {
                    m_operandsProvider = value;
                }
            }
        }

        /// <summary>
        /// Decides whether each panel's using combo shows a Plus button before its dropdown button.
        /// A change rebuilds the buttons of the panels that exist now, and LayoutEntries reapplies
        /// the choice to panels it creates later.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool EnableAddOperand
        {
            get
            {
                return m_enableAddOperand;
            }
            set
            {
                if (m_enableAddOperand != value)
                {
                    m_enableAddOperand = value;
                    UpdateUsingComboButtons();
                }
            }
        }

        private bool m_enableAddOperand = true;

        /// <summary>
        /// When the Plus button is present it sits at index 0 and the dropdown at index 1, so
        /// ActionButtonIndex is 1. Without Plus the dropdown is index 0, so ActionButtonIndex is 0.
        /// usingTemplateCombo_ButtonClick also checks m_enableAddOperand, because in that layout
        /// index 0 is the dropdown.
        /// </summary>
        private void UpdateUsingComboButtons()
        { 
            foreach (SettingsEditorPanel panel in m_panels)
            {
                PopupContainerEdit usingCombo = panel.m_usingCombo;

                usingCombo.Properties.Buttons.Clear();
                if (m_enableAddOperand)
                {
                    usingCombo.Properties.Buttons.AddRange(new EditorButton[] {
                        new EditorButton(ButtonPredefines.Plus),
                        new EditorButton(ButtonPredefines.Combo)
                    });
                    usingCombo.Properties.ActionButtonIndex = 1;
                }
                else
                {
                    usingCombo.Properties.Buttons.AddRange(new EditorButton[] {
                        new EditorButton(ButtonPredefines.Combo)
                    });
                    usingCombo.Properties.ActionButtonIndex = 0;
                }
            }
        }

        /// <summary>
        /// Raised when the Plus button of any panel's using combo is clicked while adding is
        /// enabled. This control adds no operand itself and leaves that to subscribers.
        /// </summary>
        public event EventHandler AddOperandClick;

        protected virtual void OnAddOperandClick(EventArgs e)
        {
            if (AddOperandClick != null)
                AddOperandClick(this, e);
        }

        #region IRunSequenceEditorCommands Members

        void runSequence_SequenceChanged(object sender, EventArgs e)
        {
        }

        RunSequenceEditor m_sequenceEditor;
        RunSequence m_runSequence;
        ISequenceOperandsProvider m_operandsProvider;

        void m_sequenceEditor_SelectionChanging(object sender, CancelEventArgs e)
        {
        }

        void sequenceEditor_SelectionChanged(object sender, EventArgs e)
        {
            UpdateSelection();
        }

        /// <summary>
        /// Rebuilds only when exactly one entry is selected and its read-only state or modify
        /// permission differs from what UpdateSelection last recorded. Clearing Actions and
        /// Conditions first makes the setters inside UpdateSelection see a change and lay out
        /// again. Without it, reassigning the same collection would be a no-op.
        /// </summary>
        void sequenceEditor_SequenceCursorChanged(object sender, EventArgs e)
        {
            SequenceEntry[] selection = m_sequenceEditor.GetSelection();
            if (selection.Length == 1)
            {
                if (m_sequenceEditor.IsEntryReadOnly(selection[0]) != m_isReadOnly ||
                    m_sequenceEditor.AllowModifyEntries(selection[0] as SequenceConditionalContainerEntry) != m_allowModifyEntries)
                {
                    Actions = null;
                    Conditions = null;
                    UpdateSelection();
                }
            }
        }

        /// <summary>
        /// Follows the editor whenever its edited sequence is swapped.
        /// </summary>
        private void sequenceEditor_RunSequenceChanged(object sender, EventArgs e)
        {
            RunSequence = m_sequenceEditor.EditSequence;
        }

        /// <summary>
        /// Maps a single selected entry onto the control. An ActionsEntry shows its actions. A
        /// SequenceConditionsEntry, SequenceRepeatEntry or SequenceIfEntry shows its conditions
        /// with the matching usage. An empty or multiple selection, or any other entry type, clears
        /// both collections and leaves an empty panel.
        /// </summary>
        private void UpdateSelection()
        {
            SequenceEntry[] selection = m_sequenceEditor.GetSelection();

            bool selectValid = false;
            if (selection.Length == 1)
            {               
                // This writes the field, not IsReadOnly, so no layout happens here. The Actions or
                // Conditions setter that follows lays out with the new value.
                m_isReadOnly = m_sequenceEditor.IsEntryReadOnly(selection[0]);
                m_allowModifyEntries = false;

                if (selection[0] is ActionsEntry)
                {
                    Actions = ((ActionsEntry)selection[0]).Items;
                    selectValid = true;
                }
                else if (selection[0] is SequenceConditionsEntry)
                {
                    SequenceConditionsEntry conditions = (SequenceConditionsEntry)selection[0];
                    // Points the conditions radio group's WaitType binding at this entry.
                    conditionsSource.DataSource = conditions;
                    Conditions = conditions.Items;
                    // This is set after Conditions. When the usage differs, the panels are laid
                    // out a second time, because panels built in the first pass listed available
                    // conditions for the previous usage.
                    ConditionsUsage = SequenceConditionUsage.WaitForBeingMet;
                    selectValid = true;
                }
                else if (selection[0] is SequenceRepeatEntry)
                {
                    SequenceRepeatEntry entry = (SequenceRepeatEntry)selection[0];
                    // m_allowModifyEntries is set only for repeat and if entries. It is read only
                    // when sequenceEditor_SequenceCursorChanged compares permissions.
                    m_allowModifyEntries = m_sequenceEditor.AllowModifyEntries(entry);
                    // Points the repeat count and repeat radio group bindings at this repeat
                    // entry.
                    repeatSource.DataSource = entry;
                    Conditions = entry.Conditions;
                    ConditionsUsage = SequenceConditionUsage.Repeat;
                    selectValid = true;
                }
                else if (selection[0] is SequenceIfEntry)
                {
                    SequenceIfEntry ifEntry = (SequenceIfEntry)selection[0];
                    m_allowModifyEntries = m_sequenceEditor.AllowModifyEntries(ifEntry);
                
                    Conditions = ifEntry.Conditions;
                    ConditionsUsage = SequenceConditionUsage.BranchIf;
                    selectValid = true;
                }
            }

            if (!selectValid)
            {
                Actions = null;
                Conditions = null;
            }

            if (!IsReadOnly)
            {
                // Raises Validating on the enabled, visible children. This runs each panel's
                // usingCombo_Validating and itemCombo_Validating, so recorded errors are refreshed
                // right after the selection changes.
                ValidateChildren(ValidationConstraints.Enabled | ValidationConstraints.Visible);
            }
        }

        /// <summary>
        /// Actions and Conditions exclude each other. Either setter unhooks ListChanged from both
        /// current collections, stores its value, nulls the other field and lays out again.
        /// LayoutEntries and the item panels choose between action mode and condition mode by
        /// testing which of the two fields is non-null.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)] 
        private ActionCollection Actions
        {
            get { return m_actions; }
            set
            {
                if (m_actions != value)
                {
                    if (m_actions != null)
                    {
                        m_actions.ListChanged -= items_ListChanged;
                    }

                    if (m_conditions != null)
                    {
                        m_conditions.ListChanged -= items_ListChanged;
                    }

                    m_actions = value;
                    m_conditions = null;

                    if (m_actions != null)
                    {
                        m_actions.ListChanged += items_ListChanged;
                    }

                    LayoutEntries();
                }
            }
        }

        private ActionCollection m_actions;

        /// <summary>
        /// Counterpart of Actions for condition collections. A non-null value puts every panel into
        /// condition mode and clears m_actions.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)] 
        private SequenceConditionsCollection Conditions
        {
            get { return m_conditions; }
            set
            {
                if (m_conditions != value)
                {
                    if (m_actions != null)
                    {
                        m_actions.ListChanged -= items_ListChanged;
                    }

                    if (m_conditions != null)
                    {
                        m_conditions.ListChanged -= items_ListChanged;
                    }

                    m_conditions = value;
                    m_actions = null;

                    if (m_conditions != null)
                    {
                        m_conditions.ListChanged += items_ListChanged;
                    }

                    LayoutEntries();
                }
            }
        }

        private SequenceConditionsCollection m_conditions;

        /// <summary>
        /// The public setter rebuilds every panel so each is recreated with the new read-only flag.
        /// UpdateSelection writes the field directly instead.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return m_isReadOnly;
            }
            set
            {
                if (m_isReadOnly != value)
                {
                    m_isReadOnly = value;
                    LayoutEntries();
                }
            }
        }

        /// <summary>
        /// Decides whether the repeat group or the conditions group is shown, and which conditions
        /// RunSequenceManager offers to each panel. A change rebuilds all panels.
        /// </summary>
        private SequenceConditionUsage ConditionsUsage
        {
            get { return m_conditionsUsage; }
            set
            {
                if (m_conditionsUsage != value)
                {
                    m_conditionsUsage = value;
                    LayoutEntries();
                }
            }
        }

        private SequenceConditionUsage m_conditionsUsage;
        private bool m_isReadOnly;
        private bool m_allowModifyEntries;

        /// <summary>
        /// Rebuilds entryPanel from scratch. It detaches the three reusable controls, disposes
        /// every other child, builds one SettingsEditorPanel per item, and adds the settings group
        /// and the panels in reverse order. All of these are docked to the top, and the last
        /// control added docks first, so the first list element ends up topmost and the add button,
        /// added first, ends up at the bottom.
        /// </summary>
        private void LayoutEntries()
        {
            Control panel = entryPanel;
            panel.SuspendLayout();
            // Detaching these controls keeps the dispose loop below from destroying them.
            foreach (Control c in m_staticControls)
                c.Parent = null;

            // Counts down because each Dispose also removes the control from panel.Controls.
            // Disposing a panel's group raises its Disposed event, which unhooks that panel's
            // settings subscription.
            for (int i = panel.Controls.Count; --i >= 0; )
            {
                Control control = panel.Controls[i];
                control.Dispose();
            }

            // Lists the controls in display order, top to bottom.
            List<Control> dynamicControls = new List<Control>();

            string newItemText = null;

            IRunSequenceItem[] items;
            if (m_actions != null)
            {
                items = new IRunSequenceItem[m_actions.Count];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = m_actions[i];
                }

                newItemText = "Click here to add new simultaneous action";
            }
            else if (m_conditions != null)
            {
                items = new IRunSequenceItem[m_conditions.Count];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = m_conditions[i];
                }

                if (m_conditionsUsage == SequenceConditionUsage.Repeat)
                {
                    repeatCountSpin.Enabled = !m_isReadOnly;
                    repeatRadioGroup.Enabled = !m_isReadOnly;

                    // The while-any or while-all choice only matters with two or more conditions,
                    // so the radio group is shown only then, and the group grows or shrinks by the
                    // radio group's height. For example, with the designer sizes of 101 and 46,
                    // hiding the radio group leaves the repeat group 55 high. The flag keeps the
                    // height from being adjusted twice in the same direction.
                    if (m_conditions.Count > 1)
                    {
                        if (!m_repeatRadioGroupVisible)
                        {
                            repeatSettingsGroup.Height += repeatRadioGroup.Height;
                            repeatRadioGroup.Visible = true;
                            m_repeatRadioGroupVisible = true;
                        }
                    }
                    else
                    {
                        if (m_repeatRadioGroupVisible)
                        {
                            repeatSettingsGroup.Height -= repeatRadioGroup.Height;
                            repeatRadioGroup.Visible = false;
                            m_repeatRadioGroupVisible = false;
                        }
                    }
                    // The repeat group is always added in repeat mode, so the repeat count stays
                    // editable even with one condition or none.
                    dynamicControls.Add(repeatSettingsGroup);
                }
                else if (m_conditions.Count > 1)
                {
                    conditionsRadioGroup.Enabled = !m_isReadOnly;
                    dynamicControls.Add(conditionSettingsGroup);
                }

                newItemText = "Click here to add new condition";
            }
            else
            {
                // With no collection selected there are no panels and no add button.
                items = new IRunSequenceItem[0];
            }

            // Holds exactly one panel per item, and each panel's index matches its item's position
            // in the collection. SelectedItem and UpdateItem rely on that match.
            m_panels = new SettingsEditorPanel[items.Length];

            int j = 0;
            foreach (IRunSequenceItem item in items)
            {
                // j becomes the panel's caption number and the index where the panel writes
                // replacements back into the collection.
                SettingsEditorPanel entryControl = new SettingsEditorPanel(this, item, j, this.IsReadOnly);

                dynamicControls.Add(entryControl.PanelControl);

                m_panels[j++] = entryControl;
            }

            // The add button appears only in edit mode while a collection is selected, with text
            // that depends on the mode.
            if (!string.IsNullOrEmpty(newItemText) && !IsReadOnly)
            {
                newConditionButton.Text = newItemText;
                panel.Controls.Add(newConditionButton);
            }
            else
            {
                panel.Controls.Remove(newConditionButton);
            }

            for (int i = dynamicControls.Count; --i >= 0; )
            {
                panel.Controls.Add(dynamicControls[i]);
            }

            // New panels copied the template's buttons, so the current EnableAddOperand choice is
            // applied to them here.
            UpdateUsingComboButtons();

            panel.ResumeLayout();
        }        

        /// <summary>
        /// Refills the shared checklist with one OperandEntry per operand from OperandsProvider,
        /// which also drops the previous check marks. A communication exception from the provider
        /// is swallowed and leaves the list empty or partly filled. Any other exception propagates.
        /// With no RunSequence nothing is cleared.
        /// </summary>
        private void InitOperandsCombo()
        {
            if (m_runSequence != null)
            {
                operandsCheckedListBox.Items.Clear();

                try
                {
                    IRunSequenceOperand[] operands = m_operandsProvider != null ? m_operandsProvider.GetAvailableOperands() : new IRunSequenceOperand[0];
                    foreach (IRunSequenceOperand operand in operands)
                    {
                        operandsCheckedListBox.Items.Add(new CheckedListBoxItem(new OperandEntry(operand)));
                    }
                }
                catch (Exception ex)
                {
                    if (!GaltaVan.Util.ExceptionManager.IsCommunicationException(ex))
                        throw;
                }
            }
        }

        /// <summary>
        /// The result follows the order of the checklist, not the order in which items were
        /// checked.
        /// </summary>
        internal IRunSequenceOperand[] GetSelectedOperands()
        {
            List<IRunSequenceOperand> result = new List<IRunSequenceOperand>();

            foreach (CheckedListBoxItem item in operandsCheckedListBox.CheckedItems)
            {
                result.Add(((OperandEntry)item.Value).m_operand);
            }

            return result.ToArray();
        }      
            
        /// <summary>
        /// Finds the panel whose using combo raised an event. For the edit itself the panel comes
        /// from its Tag. For a control inside the popup, the loop walks parents up to the
        /// PopupContainerControl and reads its OwnerEdit's Tag. The result is null when there is no
        /// popup ancestor or when the Tag holds no panel.
        /// </summary>
        private static SettingsEditorPanel RetrieveEditorPanel(object sender)
        {
            if (sender is PopupContainerEdit)
            {
                return ((PopupContainerEdit)sender).Tag as SettingsEditorPanel;
            }
            else
            {
                SettingsEditorPanel result = null;

                Control control = sender as Control;
                while (control != null && !(control is PopupContainerControl)) control = control.Parent;
                PopupContainerControl popupControl = control as PopupContainerControl;
                if (popupControl != null)
                {                    
                    result = popupControl.OwnerEdit.Tag as SettingsEditorPanel;
                }

                return result;
            }
        }

        /// <summary>
        /// Refilling first and then checking this panel's operands makes the shared checklist match
        /// the combo being opened, not the one opened last.
        /// </summary>
        private void usingTemplateCombo_QueryPopUp(object sender, CancelEventArgs e)
        {
            InitOperandsCombo();

            SettingsEditorPanel panel = RetrieveEditorPanel(sender);
            if (panel != null)
                panel.TransferOperandsToUI();
        }

        private void operandsCheckedListBox_ItemCheck(object sender, DevExpress.XtraEditors.Controls.ItemCheckEventArgs e)
        {
            // m_updatingUI is raised while TransferOperandsToUI sets check states, so those
            // programmatic changes are not treated as user choices.
            if (m_updatingUI)
                return;

            SettingsEditorPanel panel = RetrieveEditorPanel(sender);
            
            // Every user check or uncheck at once pushes the complete checked set to the panel
            // that owns the open popup.
            IRunSequenceOperand[] selectedOperands = GetSelectedOperands();

            panel.OnSelectedOperandsChanged(selectedOperands);
        }

        private void items_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only structural changes rebuild the panels. Other change types, such as ItemChanged,
            // keep the existing panels.
            switch (e.ListChangedType)
            {
                case ListChangedType.Reset:
                case ListChangedType.ItemAdded:
                case ListChangedType.ItemDeleted:
                case ListChangedType.ItemMoved:
                    LayoutEntries();
                    break;
            }
        }

        /// <summary>
        /// Adds a placeholder with an empty id and no operands or settings. The collection's
        /// ItemAdded notification then lays the panels out again, which gives the placeholder its
        /// own panel.
        /// </summary>
        private void newConditionButton_Click(object sender, EventArgs e)
        {

            if (m_actions != null)
            {
                m_actions.Add(new UndefinedActionItem(SequenceItemId.Empty, null, null));
            }
            else if (m_conditions != null)
            {
                m_conditions.Add(new UndefinedConditonItem(SequenceItemId.Empty, null, null));
            }
        }
        #endregion

        private void entry_EditValueChanging(object sender, ChangingEventArgs e)
        {
        }

        /// <summary>
        /// Pushes the editor value to its bound entry immediately, inside a local change token.
        /// This is what stores the repeat count, whose binding uses DataSourceUpdateMode.Never.
        /// </summary>
        private void entry_EditValueChanged(object sender, EventArgs e)
        {
            // C# allows using over a null token, so the write still happens when no editor is
            // attached.
            using (BeginLocalChange())
            {                
                try
                {
                    ((Control)sender).DataBindings["EditValue"].WriteValue();
                }
                catch (Exception)
                {
                    throw;
                }
            }          
        }

        /// <summary>
        /// Index 0 is the Plus button only while adding is enabled, so both checks are needed.
        /// </summary>
        private void usingTemplateCombo_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            if (e.Button.Index == 0 && m_enableAddOperand)
            {
                OnAddOperandClick(EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // entryTemplateGroup and its children left the control tree in the constructor, so
                // base.Dispose would not reach them.
                this.entryTemplateGroup.Dispose();
                this.removeTemplateButton.Dispose();
                this.usingTemplateLabel.Dispose();
                this.usingTemplateCombo.Dispose();
                this.conditionTemplateLabel.Dispose();
                this.conditionTemplateCombo.Dispose();

                m_runSequence = null;
                // Unhooking stops the editor from calling into this disposed control.
                if (m_sequenceEditor != null)
                {
                    m_sequenceEditor.SelectionChanged -= sequenceEditor_SelectionChanged;
                    m_sequenceEditor.SelectionChanging -= m_sequenceEditor_SelectionChanging;
                    m_sequenceEditor.SequenceCursorChanged -= sequenceEditor_SequenceCursorChanged;
                    m_sequenceEditor.RunSequenceChanged -= sequenceEditor_RunSequenceChanged;
                }

                if (this.components != null)
                    this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns null when there is no editor. Callers wrap the result in using, which accepts
        /// null.
        /// </summary>
        private RunSequenceEditor.LocalChangeToken BeginLocalChange()
        {
            if (m_sequenceEditor != null)
                return m_sequenceEditor.BeginLocalChange();

            return null;
        }

        private void EndLocalChange()
        {
            if (m_sequenceEditor != null)
                m_sequenceEditor.EndLocalChange();
        }


        /// <summary>
        /// Builds and owns the generated group for one item. The group holds a remove button, a
        /// using combo with the operand popup, an item-type combo, and a settings editor bound to a
        /// clone of the item. Settings edits change the clone and are copied to the real item
        /// through item_SettingsChanged. Choosing another type or other operands builds a
        /// replacement item and writes it into the owner's collection at m_index.
        /// </summary>
        private class SettingsEditorPanel : IDisposable
        {

            private SequenceSettingsControl m_owner;
            /// <summary>
            /// The item's position in the owner's collection at layout time, used both to read the
            /// live item and to write replacements.
            /// </summary>
            private int m_index;

            internal SettingsEditorPanel(SequenceSettingsControl owner, IRunSequenceItem item, int index, bool readOnly)
            {
                m_owner = owner;
                m_item = item;
                m_index = index;

                m_group = new GroupControl();
                m_group.Padding = new Padding(0, 20, 0, 0);

                Label useLabel = new Label();
                m_usingCombo = new PopupContainerEdit();
                // The Tag lets the shared popup handlers find this panel from the sender.
                m_usingCombo.Tag = this;
                // Copies the template's buttons and settings. UpdateUsingComboButtons later
                // replaces the buttons to match EnableAddOperand.
                m_usingCombo.Properties.Assign(m_owner.usingTemplateCombo.Properties);
                m_usingCombo.Validating += usingCombo_Validating;
                m_usingCombo.Leave += m_usingCombo_Leave;
                
                Label itemLabel = new Label();

                ComboBoxEdit itemCombo = new ComboBoxEdit();
                m_removeButton = new ButtonEdit();
                m_removeButton.Click += removeButton_Click;


                // The settings editor works on this clone, not on m_item. item_SettingsChanged
                // copies the clone's settings back.
                m_clonedItem = m_item.Clone(false);

                m_settings = m_clonedItem.Settings;

                if (m_settings != null)
                {
                    m_settings.SettingsChanged += item_SettingsChanged;

                    // No editor is created for an item without settings, so its settings area
                    // stays empty.
                    m_settingsControl = SequenceItemEditorManager.CreateItemSettingsEditor(new IRunSequenceItem[] { m_clonedItem }, owner.ValidationStateProvider, m_owner.OperandsProvider, readOnly);
                }

                // We should do a beginInit here if created dynamically
                m_group.BeginInit();
                m_group.SuspendLayout();

                m_group.Controls.AddRange(new Control[] { m_removeButton, useLabel, m_usingCombo, itemLabel, itemCombo });
                if (m_settingsControl != null)
                {
                    m_group.Controls.Add(m_settingsControl);
                    m_settingsControl.PerformLayout();
                }

                // The group starts from the template group's bounds and is then docked to the top,
                // so only its height matters afterwards.
                m_group.Bounds = m_owner.entryTemplateGroup.Bounds;
                m_group.Text = GetEntryCaption(item, index);
                m_group.AppearanceCaption.Font = m_owner.entryTemplateGroup.AppearanceCaption.Font;
                m_group.Dock = DockStyle.Top;


                m_removeButton.Properties.Assign(m_owner.removeTemplateButton.Properties);
                m_removeButton.Anchor = m_owner.removeTemplateButton.Anchor;
                m_removeButton.Bounds = m_owner.removeTemplateButton.Bounds;

                useLabel.Text = m_owner.usingTemplateLabel.Text;
                useLabel.Bounds = m_owner.usingTemplateLabel.Bounds;

                m_usingCombo.Bounds = m_owner.usingTemplateCombo.Bounds;
                m_usingCombo.Anchor = m_owner.usingTemplateCombo.Anchor;

                if (item is IAction)
                    itemLabel.Text = "Action:";
                else
                    itemLabel.Text = "Condition:";

                itemLabel.Bounds = m_owner.conditionTemplateLabel.Bounds;

                itemCombo.Bounds = m_owner.conditionTemplateCombo.Bounds;
                itemCombo.Anchor = m_owner.conditionTemplateCombo.Anchor;
                itemCombo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
                itemCombo.Validating += itemCombo_Validating;

                // The template's settings area height is swapped for the editor's. For example,
                // with an 84-high template area and a 120-high editor, diff is 36 and a 162-high
                // group becomes 198. With no editor, diff is -84 and the group becomes 78.
                int diff = -m_owner.settingsTemplateGroup.Height; // Template group height
                if (m_settingsControl != null)
                {
                    diff += m_settingsControl.Height;

                    // Resize settings control to fit panel
                    Rectangle r = m_owner.settingsTemplateGroup.Bounds;
                    r.Height = m_settingsControl.Height;
                    m_settingsControl.Bounds = r;

                    m_settingsControl.Anchor = m_owner.settingsTemplateGroup.Anchor;
                }

                m_group.Height += diff;

                m_group.EndInit();
                m_group.ResumeLayout(false);

                m_panelControl = m_group;
                m_itemsCombo = itemCombo;
                // The handler is subscribed before UpdateSelectedOperands fills the combo.
                // Selecting the item's own description there reaches OnSelectedItemChanged, which
                // returns early because the ids match.
                m_itemsCombo.SelectedIndexChanged += new EventHandler(itemsCombo_SelectedIndexChanged);

                useLabel.Enabled = !readOnly;
                m_usingCombo.Enabled = !readOnly;
                itemLabel.Enabled = !readOnly;
                m_itemsCombo.Enabled = !readOnly;

                // In read-only mode the remove button is hidden.
                m_removeButton.Visible = !readOnly;

                IRunSequenceOperand[] operands = GaltaVan.Util.ArrayUtilities.ToArray<IRunSequenceOperand>(item.Operands);

                UpdateSelectedOperands(operands);
                
                m_panelControl.Disposed += new EventHandler(panelControl_Disposed);
            }

            private void m_usingCombo_Leave(object sender, EventArgs e)
            {
                m_usingCombo.GetContainerControl();
            }

            /// <summary>
            /// Validates the real item again, but only updates the "action" and "condition" errors
            /// the state provider already records. If an error is still reported, its current
            /// message is shown on the item combo. If it is gone, the entry is removed from the
            /// recorded errors. Communication exceptions are swallowed, and any other exception
            /// propagates.
            /// </summary>
            private void itemCombo_Validating(object sender, CancelEventArgs e)
            {
                if (m_owner.m_isReadOnly)
                    return;

                try
                {
                    ValidationErrors errors = m_item.Validate(m_owner.OperandsProvider);

                    ValidationErrors existingErrors = m_owner.m_validationStateProvider.CurrentErrors.GetValidationErrors(m_item.InstanceId);

                    if (existingErrors.HasError("action"))
                    {
                        string error = errors.GetError("action");
                        if (error != null)
                        {
                            m_owner.errorProvider.SetError(m_itemsCombo, error);
                        }
                        else
                        {
                            existingErrors.RemoveError("action");
                        }
                    }

                    if (existingErrors.HasError("condition"))
                    {
                        string error = errors.GetError("condition");
                        if (error != null)
                        {
                            m_owner.errorProvider.SetError(m_itemsCombo, error);
                        }
                        else
                        {
                            existingErrors.RemoveError("condition");
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    if (!GaltaVan.Util.ExceptionManager.IsCommunicationException(ex))
                        throw;
                }
            }

            /// <summary>
            /// Same scheme as itemCombo_Validating for the "operands" error, shown on the using
            /// combo.
            /// </summary>
            private void usingCombo_Validating(object sender, CancelEventArgs e)
            {
                if (m_owner.m_isReadOnly)
                    return;

                try
                {
                    ValidationErrors errors = m_item.Validate(m_owner.OperandsProvider);

                    ValidationErrors existingErrors = m_owner.m_validationStateProvider.CurrentErrors.GetValidationErrors(m_item);

                    if (existingErrors.HasError("operands"))
                    {
                        string error = errors.GetError("operands");
                        if (error != null)
                        {
                            m_owner.errorProvider.SetError(m_usingCombo, error);
                        }
                        else
                        {
                            existingErrors.RemoveError("operands");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!GaltaVan.Util.ExceptionManager.IsCommunicationException(ex))
                        throw;
                }
            }

          
            internal Control PanelControl
            {
                get { return m_panelControl; }
            }

            internal ButtonEdit RemoveButton
            {
                get { return m_removeButton; }
            }

            internal IRunSequenceItem Item
            {
                get { return m_item; }
            }

            /// <summary>
            /// Captions are numbered from one, so the panel at index 0 reads "Action 1" or
            /// "Condition 1".
            /// </summary>
            private string GetEntryCaption(IRunSequenceItem entry, int index)
            {
                if (entry is IAction)
                {
                    return string.Format(CultureInfo.CurrentCulture, "Action {0}", index + 1);
                }
                else
                {
                    return string.Format(CultureInfo.CurrentCulture, "Condition {0}", index + 1);
                }
            }

          
            /// <summary>
            /// Available conditions also depend on the usage, so the same operands can offer
            /// different conditions to repeat, wait and if entries.
            /// </summary>
            private SequenceItemDescription[] GetAvailableItems(IRunSequenceOperand[] operands)
            {
                SequenceItemDescription[] items;

                if (m_owner.m_actions != null)
                {
                    items = RunSequenceManager.GetAvailableActions(operands);
                }
                else if (m_owner.m_conditions != null)
                {
                    items = RunSequenceManager.GetAvailableConditions(operands, m_owner.m_conditionsUsage);
                }
                else
                    items = new SequenceItemDescription[0];

                return items;
            }

            /// <summary>
            /// Reads the live collection entry at this panel's index, not the cached m_item.
            /// </summary>
            private IRunSequenceItem SelectedItem
            {
                get
                {
                    if (m_owner.m_actions != null)
                    {
                        return m_owner.m_actions[m_index];
                    }
                    else
                    {
                        return m_owner.m_conditions[m_index];
                    }
                }                
            }

            /// <summary>
            /// Rebuilds the item-type list for the given operands and selects the description whose
            /// Id equals the current item's Identifier. In read-only mode, an item that is not
            /// offered for these operands is still added by its id so its settings stay displayed.
            /// In edit mode the combo is left with no selection. The using combo text is refreshed
            /// last.
            /// </summary>
            private void UpdateSelectedOperands(IRunSequenceOperand[] operands)
            {
                SequenceItemDescription[] availableItems = GetAvailableItems(operands);
                m_itemsCombo.Properties.Items.Clear();
                m_itemsCombo.SelectedItem = null;

                bool found = false;

                IRunSequenceItem item = SelectedItem;

                foreach (SequenceItemDescription desc in availableItems)
                {
                    m_itemsCombo.Properties.Items.Add(desc);
                    if (item.Identifier == desc.Id)
                    {
                        m_itemsCombo.SelectedItem = desc;
                        found = true;
                    }
                }

                if (!found && item != null)
                {
                    if (m_owner.IsReadOnly)
                    {
                        // Add incompatible item to combo, need to use it to display the settings
                        SequenceItemDescription desc = RunSequenceManager.GetItemWithId(item.Identifier);
                        if (desc != null)
                        {
                            m_itemsCombo.Properties.Items.Add(desc);
                            m_itemsCombo.SelectedItem = desc;
                        }
                    }
                }

                UpdateOperandsText(operands);
            }

            /// <summary>
            /// Keeps the wanted item type across operand changes, using the wanted id and settings
            /// for a placeholder and the current ones otherwise. If that id is offered for the new
            /// operands, a real action or condition is created. If not, a placeholder remembers the
            /// id and settings. For example, a condition offered for operand A becomes a
            /// placeholder when the user switches to operand B, and switching back to A creates it
            /// again with its old settings.
            /// </summary>
            internal void OnSelectedOperandsChanged(IRunSequenceOperand[] newOperands)
            {
                IRunSequenceOperand[] currentOperands = GaltaVan.Util.ArrayUtilities.ToArray<IRunSequenceOperand>(m_item.Operands);

                if (!SameOperands(currentOperands, newOperands))
                {
                    SequenceItemDescription[] availableItems = GetAvailableItems(newOperands);
                    SequenceItemId itemId;
                    SequenceItemSettings settings;

                    if (m_item is UndefinedSequenceItem)
                    {
                        itemId = ((UndefinedSequenceItem)m_item).WantedIdentifier;
                        settings = ((UndefinedSequenceItem)m_item).WantedSettings;
                    }
                    else
                    {
                        itemId = m_item.Identifier;
                        settings = m_item.Settings;
                    }

                    bool found = false;
                    for (int i = 0; i < availableItems.Length; i++)
                    {
                        if (availableItems[i].Id == itemId)
                        {
                            found = true;
                            break;
                        }
                    }

                    IRunSequenceItem newItem;
                    if (found)
                    {
                        if (m_owner.Actions != null)
                            newItem = RunSequenceManager.CreateAction(itemId, newOperands, settings);
                        else
                            newItem = RunSequenceManager.CreateCondition(itemId, newOperands, settings);
                    }
                    else
                    {
                        if (m_owner.Actions != null)
                            newItem = new UndefinedActionItem(itemId, newOperands, settings);
                        else
                            newItem = new UndefinedConditonItem(itemId, newOperands, settings);
                    }

                    UpdateItem(newItem);
                }

                // Runs after UpdateItem, so SelectedItem already returns the replacement when the
                // combo is rebuilt.
                UpdateSelectedOperands(newOperands);
            }

            /// <summary>
            /// Replaces the item when the user picks another type, keeping the current operands and
            /// settings. Choosing a description creates a real item with that id, unless a
            /// placeholder already wants it. Clearing the selection keeps a placeholder's wanted id
            /// and settings, and turns a defined item into a placeholder with an empty id.
            /// </summary>
            private void OnSelectedItemChanged()
            {
                SequenceItemDescription desc = m_itemsCombo.SelectedItem as SequenceItemDescription;
                IRunSequenceOperand[] operands = GaltaVan.Util.ArrayUtilities.ToArray<IRunSequenceOperand>(m_item.Operands);

                SequenceItemId id = desc != null ? desc.Id : SequenceItemId.Empty;
                // No replacement when the chosen id is the item's current one, which also covers
                // the reselection done by UpdateSelectedOperands.
                if (id == m_item.Identifier)
                    return;
                
                if (id != SequenceItemId.Empty)
                {
                    SequenceItemId itemId;
                    SequenceItemSettings settings;
                    
                    if (m_item is UndefinedSequenceItem)
                    {
                        itemId = ((UndefinedSequenceItem)m_item).WantedIdentifier;
                        settings = ((UndefinedSequenceItem)m_item).WantedSettings;
                        if (itemId == id)
                            return;
                    }
                    else
                    {
                        settings = m_item.Settings;
                    }

                    IRunSequenceItem newItem;

                    if (m_owner.Actions != null)
                        newItem = RunSequenceManager.CreateAction(id, operands, settings);
                    else
                        newItem = RunSequenceManager.CreateCondition(id, operands, settings);

                    UpdateItem(newItem);
                }
                else
                {
                    SequenceItemId itemId;
                    SequenceItemSettings settings;

                    if (m_item is UndefinedSequenceItem)
                    {
                        itemId = ((UndefinedSequenceItem)m_item).WantedIdentifier;
                        settings = ((UndefinedSequenceItem)m_item).WantedSettings;
                        if (itemId == id)
                            return;
                    }
                    else
                    {
                        itemId = SequenceItemId.Empty;
                        settings = m_item.Settings;
                    }
                    
                    IRunSequenceItem newItem;

                    if (m_owner.Actions != null)
                        newItem = new UndefinedActionItem(itemId, operands, settings);
                    else
                        newItem = new UndefinedConditonItem(itemId, operands, settings);

                    UpdateItem(newItem);
                }
            }

            private GroupControl m_group;
            /// <summary>
            /// Internal so the owner can rebuild this combo's buttons.
            /// </summary>
            internal PopupContainerEdit m_usingCombo;
            private ComboBoxEdit m_itemsCombo;
            private Control m_settingsControl;

            /// <summary>
            /// Called with the clone, from item_SettingsChanged, it only assigns the clone's
            /// settings to the real item. Called with a new item, it moves the settings
            /// subscription to a fresh clone, swaps in a new settings editor, adjusts the group
            /// height, and stores the new item in the owner's collection at m_index. All of this
            /// runs inside one local change token.
            /// </summary>
            private void UpdateItem(IRunSequenceItem newItem)
            {
                using (RunSequenceEditor.LocalChangeToken localChange = m_owner.BeginLocalChange())
                {

                    if (newItem == m_clonedItem)
                    {
                        // Only, possibly the operands have changed. The settings are updated automatically

                        if (m_settings != null)
                        {
                            m_item.Settings = m_settings;
                        }
                    }
                    else
                    {
                        if (m_settings != null)
                        {
                            m_settings.SettingsChanged -= item_SettingsChanged;
                            m_settings = null;
                        }

                        m_item = newItem;
                        if (m_item != null)
                        {
                            m_clonedItem = m_item.Clone(false);

                            m_settings = m_clonedItem.Settings;

                            

                            Control newSettingsControl = null;
                            if (m_settings != null)
                            {
                                m_settings.SettingsChanged += item_SettingsChanged;
                                newSettingsControl = SequenceItemEditorManager.CreateItemSettingsEditor(new IRunSequenceItem[] { m_clonedItem }, m_owner.ValidationStateProvider, m_owner.OperandsProvider, false);
                            }

                            // Worked height change: replacing a 120-high editor with a 60-high one
                            // gives diff -120 + 60 = -60, so the group shrinks by 60.
                            int diff = m_settingsControl != null ? -m_settingsControl.Height : 0;            

                            if (newSettingsControl != null)
                            {
                                Rectangle r = m_owner.settingsTemplateGroup.Bounds;
                                r.Height = newSettingsControl.Height;
                                // Widens the editor by how much wider this group is than the
                                // template group. For example, a template group of 263 has a
                                // 253-wide settings area, so in a 300-wide group the editor
                                // becomes 290 wide.
                                r.Width += m_group.Width - m_owner.entryTemplateGroup.Width;
                                newSettingsControl.Bounds = r;

                                newSettingsControl.Anchor = m_owner.settingsTemplateGroup.Anchor;
                            }
                            

                            // Replace settings
                            m_group.BeginInit();
                            m_group.SuspendLayout();

                            if (m_settingsControl != null)
                            {
                                // Disposing the old editor also removes it from m_group.
                                m_settingsControl.Dispose();
                            }

                             m_settingsControl = newSettingsControl;
                            if (m_settingsControl != null)
                            {
                                m_group.Controls.Add(m_settingsControl);
                                diff += newSettingsControl.Height;
                            }

                            m_group.Height += diff;
                            m_group.EndInit();
                            m_group.ResumeLayout(false);
                        }
                        else
                        {
                            m_clonedItem = null;
                            m_settings = null;
                        }

                        // Writing into the collection replaces the live entry, so SelectedItem and
                        // later layouts see the new item. In action mode the new item must
                        // implement IAction, and in condition mode ISequenceCondition.
                        if (m_owner.m_actions != null)
                        {
                            m_owner.m_actions[m_index] = (IAction)newItem;
                        }
                        else
                        {
                            m_owner.m_conditions[m_index] = (ISequenceCondition)newItem;
                        }
                    }
                }
            }

            private bool SameOperands(IRunSequenceOperand[] currentOperands, IRunSequenceOperand[] operands)
            {
                return false;
            }

            /// <summary>
            /// One operand shows its full name. Several show their short names joined by the
            /// culture's list separator and a space. None shows "(none)". For example, short names
            /// A and B under en-US read "A, B".
            /// </summary>
            private void UpdateOperandsText(IRunSequenceOperand[] operands)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < operands.Length; i++)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ");
                    }

                    sb.Append(operands.Length > 1 ? operands[i].ShortName : operands[i].FullName);
                }

                if (sb.Length == 0)
                    sb.Append("(none)");

                m_usingCombo.Text = sb.ToString();
            }

          
            /// <summary>
            /// Sets the shared checklist to this item's operands. Everything is unchecked first,
            /// then each entry equal to one of the operands is checked, and operands missing from
            /// the list are not shown. m_updatingUI is raised for the duration and reset in
            /// finally, even on an exception, so ItemCheck ignores these changes.
            /// </summary>
            internal void TransferOperandsToUI()
            {
                m_owner.m_updatingUI = true;

                try
                {

                    ReadOnlyCollection<IRunSequenceOperand> operands = m_item.Operands;
                    
                    // Uncheck all currently checked
                    foreach (CheckedListBoxItem item in m_owner.operandsCheckedListBox.Items)
                    {
                        item.CheckState = System.Windows.Forms.CheckState.Unchecked;
                    }

                    foreach (IRunSequenceOperand operand in operands)
                    {
                        foreach (CheckedListBoxItem item in m_owner.operandsCheckedListBox.Items)
                        {
                            OperandEntry entry = item.Value as OperandEntry;
                            if (entry != null && entry.m_operand.Equals(operand))
                            {
                                item.CheckState = System.Windows.Forms.CheckState.Checked;
                            }
                        }
                    }
                
                }
                finally
                {
                    m_owner.m_updatingUI = false;
                }
            }

            #region IDisposable Members

            /// <summary>
            /// Only unhooks SettingsChanged from the clone's settings. The group's controls are
            /// disposed together with the group.
            /// </summary>
            public void Dispose()
            {
                if (m_settings != null)
                {
                    m_settings.SettingsChanged -= item_SettingsChanged;
                    m_settings = null;
                }
            }

            #endregion

            /// <summary>
            /// Runs when LayoutEntries disposes the group, so a discarded panel stops listening to
            /// its clone's settings.
            /// </summary>
            private void panelControl_Disposed(object sender, EventArgs e)
            {
                Dispose();
            }

            /// <summary>
            /// Each edit in the settings editor changes the clone, and UpdateItem's clone path
            /// copies those settings to the real item. UpdateItem takes its own token nested inside
            /// this one.
            /// </summary>
            private void item_SettingsChanged(object sender, EventArgs e)
            {
                using (m_owner.BeginLocalChange())
                {
                    UpdateItem(m_clonedItem);
                }
            }

            private void itemsCombo_SelectedIndexChanged(object sender, EventArgs e)
            {
                OnSelectedItemChanged();
            }

            /// <summary>
            /// Removing the real item raises ItemDeleted, which lays the panels out again and
            /// renumbers their captions.
            /// </summary>
            private void removeButton_Click(object sender, EventArgs e)
            {
                if (m_owner.m_actions != null)
                {
                    m_owner.m_actions.Remove((IAction)m_item);
                }
                else if (m_owner.m_conditions != null)
                { 
                    m_owner.m_conditions.Remove((ISequenceCondition)m_item);
                }
            }

            private IRunSequenceItem m_item;
            private IRunSequenceItem m_clonedItem;
            private SequenceItemSettings m_settings;

            private Control m_panelControl;
            private ButtonEdit m_removeButton;
        }

        /// <summary>
        /// Shared by all panels, because they all use the one checklist.
        /// </summary>
        private bool m_updatingUI;

        private Control[] m_staticControls;

        #region Operands
        /// <summary>
        /// Wraps an operand for the checklist. The list shows its FullName through ToString, and
        /// GetSelectedOperands recovers the operand from item.Value.
        /// </summary>
        private class OperandEntry
        {
            internal OperandEntry(IRunSequenceOperand operand)
            {
                m_operand = operand;
            }

            public override string ToString()
            {
                return m_operand.FullName;
            }

            internal IRunSequenceOperand m_operand;
        }



        private Rectangle m_popupBounds;

        /// <summary>
        /// Starts true because the designer shows the repeat radio group. LayoutEntries keeps it in
        /// step with the group's height changes.
        /// </summary>
        private bool m_repeatRadioGroupVisible = true;

        /// <summary>
        /// Starts empty so UpdateUsingComboButtons can run before the first layout.
        /// </summary>
        private SettingsEditorPanel[] m_panels = new SettingsEditorPanel[0];
        private IValidationStateProvider m_validationStateProvider;


        #endregion
    }
}
