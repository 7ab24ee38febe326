/*
 * Shows Move up, Move down, Repeat and Delete buttons that act on the current selection of an
 * attached RunSequenceEditor. Button enabled states are recomputed whenever the editor reports a
 * selection change and whenever a different editor is attached, so the click handlers can rely on
 * the checks made there. Each click first raises the matching public event and then edits the
 * selection's parent entry list itself. Depending on the button, it moves a contiguous block by
 * one place, wraps the block in a new repeat entry, or removes every selected entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.XtraEditors;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// A UserControl that can be used to edit sequences.
    /// </summary>
    public class SequenceButtonsControl : System.Windows.Forms.UserControl {

        #region Fields
        private System.ComponentModel.IContainer components;
        private SimpleButton moveUpButton;
        private SimpleButton moveDownButton;
        private SimpleButton deleteButton;
        private SimpleButton repeatButton;
      
        private RunSequenceEditor m_sequenceEditor;
        #endregion

        #region Events

        /// <summary>
        /// Occurs when the user clicks the Delete-button.
        /// </summary>
        public event EventHandler DeleteClick;
        /// <summary>
        /// Occurs when the user clicks the Repeat-button.
        /// </summary>
        public event EventHandler RepeatClick;
        /// <summary>
        /// Occurs when the user clicks the Move up-button.
        /// </summary>
        public event EventHandler MoveUpClick;
        /// <summary>
        /// Occurs when the user clicks the Move down-button.
        /// </summary>
        public event EventHandler MoveDownClick;

        #endregion

        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (m_sequenceEditor != null) {
                    // Detaching here stops the editor's event from keeping a reference to this
                    // disposed control and calling into it.
                    m_sequenceEditor.SelectionChanged -= sequenceEditor_SelectionChanged;
                }

                if (components != null) {

                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.moveUpButton = new SimpleButton();
            this.moveDownButton = new SimpleButton();
            this.deleteButton = new SimpleButton();
            this.repeatButton = new SimpleButton();
            this.SuspendLayout();
            // 
            // moveUpButton
            // 
            this.moveUpButton.Location = new System.Drawing.Point(0, 1);
            this.moveUpButton.Name = "moveUpButton";
            this.moveUpButton.Size = new System.Drawing.Size(77, 23);
            this.moveUpButton.TabIndex = 0;
            this.moveUpButton.Text = "Move up";
            this.moveUpButton.Click += new System.EventHandler(this.moveUpButton_Click);
            // 
            // moveDownButton
            // 
            this.moveDownButton.Location = new System.Drawing.Point(77, 1);
            this.moveDownButton.Name = "moveDownButton";
            this.moveDownButton.Size = new System.Drawing.Size(77, 23);
            this.moveDownButton.TabIndex = 1;
            this.moveDownButton.Text = "Move down";
            this.moveDownButton.Click += new System.EventHandler(this.moveDownButton_Click);
            // 
            // deleteButton
            // 
            this.deleteButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.deleteButton.Location = new System.Drawing.Point(292, 1);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(77, 23);
            this.deleteButton.TabIndex = 2;
            this.deleteButton.Text = "Delete";
            this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
            // 
            // repeatButton
            // 
            this.repeatButton.Location = new System.Drawing.Point(160, 1);
            this.repeatButton.Name = "repeatButton";
            this.repeatButton.Size = new System.Drawing.Size(77, 23);
            this.repeatButton.TabIndex = 3;
            this.repeatButton.Text = "Repeat";
            this.repeatButton.Click += new System.EventHandler(this.repeatButton_Click);
            // 
            // SequenceButtonsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.repeatButton);
            this.Controls.Add(this.deleteButton);
            this.Controls.Add(this.moveDownButton);
            this.Controls.Add(this.moveUpButton);
            this.MaximumSize = new System.Drawing.Size(32767, 24);
            this.MinimumSize = new System.Drawing.Size(0, 24);
            this.Name = "SequenceButtonsControl";
            this.Size = new System.Drawing.Size(369, 24);
            this.ResumeLayout(false);
        }
        #endregion



        /// <summary>
        /// Creates a new instance of the <see cref="SequenceButtonsControl"/> class.
        /// </summary>
        public SequenceButtonsControl() {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the <see cref="RunSequenceEditor"/> associated with this control.
        /// </summary>
        public RunSequenceEditor SequenceEditor {
            get { return m_sequenceEditor; }
            set {
                // Assigning the same editor does nothing. Otherwise the handler moves from the old
                // editor to the new one and the buttons are refreshed, so a null editor leaves all
                // four buttons disabled.
                if (m_sequenceEditor != value) {
                    if (m_sequenceEditor != null) {
                        m_sequenceEditor.SelectionChanged -= sequenceEditor_SelectionChanged;
                    }

                    m_sequenceEditor = value;
                    if (m_sequenceEditor != null) {
                        m_sequenceEditor.SelectionChanged += sequenceEditor_SelectionChanged;
                    }

                    UpdateButtonsState();
                }
            }
        }

        /// <summary>
        /// Computes all four enabled flags from the current selection, starting from disabled so
        /// that a missing editor or an empty selection disables every button.
        /// </summary>
        private void UpdateButtonsState() {
            bool canEdit = false;
            bool canMoveUp = false;
            bool canMoveDown = false;
            bool canRepeat = false;

            if (m_sequenceEditor != null) {
                SequenceEntry[] entries = m_sequenceEditor.GetSelection();
                if (entries.Length > 0) {
                    ISequenceEntryContainer parent = null;
                    int minIndex = -1;
                    int maxIndex = -1;
                    bool allAreSiblings = true;
                    // Delete starts enabled and is turned off by any selected entry that the
                    // editor will not let be set or deleted.
                    canEdit = true;
              
                    foreach (SequenceEntry entry in entries) {
                        if (!m_sequenceEditor.CanSetOrDeleteEntry(entry)) {
                            canEdit = false;
                        }

                        // The first entry fixes the parent and seeds the index range. Later
                        // entries widen the range only while every entry so far shares that
                        // parent, and once one entry differs, allAreSiblings stays false.
                        if (parent == null) {
                            parent = entry.Parent;
                            minIndex = parent.Entries.IndexOf(entry);
                            maxIndex = minIndex;
                        }
                        else if (allAreSiblings && parent == entry.Parent) {
                            int index = parent.Entries.IndexOf(entry);
                            if (index < minIndex) {
                                minIndex = index;
                            }
                            if (index > maxIndex) {
                                maxIndex = index;
                            }
                        }
                        else {
                            allAreSiblings = false;
                        }
                    }

                    if (allAreSiblings) {
                        // A conditional container parent needs the editor's permission to modify
                        // its entries; other containers need none.
                        if (!(parent is SequenceConditionalContainerEntry) || m_sequenceEditor.AllowModifyEntries(parent as SequenceConditionalContainerEntry)) {
                            // The selection is contiguous when its count equals the span of its
                            // indices, assuming no entry is selected twice. Indices 2, 3 and 4
                            // give 3 == 4 - 2 + 1, while indices 2 and 4 give 2 != 3, which
                            // disables move and repeat.
                            if (entries.Length == maxIndex - minIndex + 1) {
                                // Moving up also needs an entry directly above the block that the
                                // editor lets be set or deleted. The result still depends on
                                // canEdit, so one locked entry in the selection disables every
                                // button.
                                if (minIndex > 0 && m_sequenceEditor.CanSetOrDeleteEntry(parent.Entries[minIndex - 1])) {
                                    canMoveUp = canEdit;
                                }
                                if (maxIndex < parent.Entries.Count - 1 && m_sequenceEditor.CanSetOrDeleteEntry(parent.Entries[maxIndex + 1])) {
                                    canMoveDown = canEdit;
                                }

                                canRepeat = canEdit; 
                            }
                        }
                    }

                }

            }

            this.deleteButton.Enabled = canEdit;
            this.moveDownButton.Enabled = canMoveDown;
            this.moveUpButton.Enabled = canMoveUp;
            this.repeatButton.Enabled = canRepeat;

        }

        /// <summary>
        /// Relies on UpdateButtonsState having enabled the button only for a contiguous sibling
        /// block. It takes the first entry's parent and the smallest selected index, then passes
        /// that start, the block length and the target start to Move; for example, indices 3 to 5
        /// with delta -1 give Move(3, 3, 2).
        /// </summary>
        private void MoveEntries(int delta) {
            if (m_sequenceEditor != null) {

                SequenceEntry[] entries = m_sequenceEditor.GetSelection();
                ISequenceEntryContainer parent = null;
                int minIndex = -1;

                foreach (SequenceEntry entry in entries) {
                    if (parent == null) {
                        parent = entry.Parent;
                        minIndex = parent.Entries.IndexOf(entry);
                    }
                    else {
                        minIndex = Math.Min(minIndex, parent.Entries.IndexOf(entry));
                    }
                }

                parent.Entries.Move(minIndex, entries.Length, minIndex + delta);
            }

        }

        private void RepeatEntries() {
            if (m_sequenceEditor != null) {

                SequenceEntry[] entries = m_sequenceEditor.GetSelection();
                ISequenceEntryContainer parent = null;
                int minIndex = -1;

                foreach (SequenceEntry entry in entries) {
                    if (parent == null) {
                        parent = entry.Parent;
                        minIndex = parent.Entries.IndexOf(entry);
                    }
                    else {
                        minIndex = Math.Min(minIndex, parent.Entries.IndexOf(entry));
                    }
                }

                SequenceRepeatEntry repeatEntry = new SequenceRepeatEntry();

                SequenceEntry[] subEntries = new SequenceEntry[entries.Length];

                // The block is read from the parent in list order, not selection order, and is
                // copied out before any entry is added to the repeat entry.
                for (int i = 0; i < entries.Length; i++) {
                    subEntries[i] = parent.Entries[i + minIndex];
                }

                for (int i = 0; i < subEntries.Length; i++) {
                    repeatEntry.Entries.Add(subEntries[i]);
                }

                // The repeat entry takes the block's old start position and is then made the
                // selection.
                parent.Entries.Insert(minIndex, repeatEntry);

                m_sequenceEditor.SetSelection(repeatEntry);
            }

        }

        private void sequenceEditor_SelectionChanged(object sender,  EventArgs e) {
            UpdateButtonsState();
        }

        /// <summary>
        /// Raises the <see cref="DeleteClick"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnDeleteClick(EventArgs e) {
            if (DeleteClick != null) {
                DeleteClick(this, e);
            }
        }
        /// <summary>
        /// Raises the <see cref="MoveUpClick"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnMoveUpClick(EventArgs e) {
            // The event is raised before the move, so subscribers see the entries in their old
            // order.
            if (MoveUpClick != null) {
                MoveUpClick(this, e);
            }
            MoveEntries(-1);
        }

        /// <summary>
        /// Raises the <see cref="MoveDownClick"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnMoveDownClick(EventArgs e) {
            if (MoveDownClick != null) {
                MoveDownClick(this, e);
            }
            MoveEntries(1);
        }

        /// <summary>
        /// Raises the <see cref="RepeatClick"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
        private void OnRepeatClick(EventArgs e) {
            if (RepeatClick != null) {
                RepeatClick(this, e);
            }
            RepeatEntries();
        }

        private void deleteButton_Click(object sender, EventArgs e) {
            OnDeleteClick(EventArgs.Empty);
            // The selection is read after DeleteClick has been raised. Each entry is removed from
            // its own parent, so entries under different parents are handled too.
            if (m_sequenceEditor != null) {
                SequenceEntry[] selection = m_sequenceEditor.GetSelection();
                foreach (SequenceEntry entry in selection) {
                    entry.Parent.Entries.Remove(entry);
                }
            }
        }

        private void moveUpButton_Click(object sender, EventArgs e) {
            OnMoveUpClick(EventArgs.Empty);
        }

        private void moveDownButton_Click(object sender, EventArgs e) {
            OnMoveDownClick(EventArgs.Empty);
        }

        private void repeatButton_Click(object sender, EventArgs e) {
            OnRepeatClick(EventArgs.Empty);
        }
    }

}
