// Stand-in for DevExpress.XtraEditors.Repository.RepositoryItem: the settings and events of an editor,
// held apart from it so that a grid column or several editors can share them. The editor that owns a
// RepositoryItem (its Properties) re-applies the settings when they change and raises the item's events
// with itself as sender. Assign copies settings and event handlers, as a grid does for its cell editors.
using System;
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem : Component, ISupportInitialize
    {
        private readonly AppearanceObject appearance = new AppearanceObject();
        private bool readOnly, enabled = true;
        private BorderStyles borderStyle;
        private int initCount;

        public event EventHandler EditValueChanged;
        public event ChangingEventHandler EditValueChanging;

        public RepositoryItem()
        {
            appearance.Changed += delegate { OnPropertiesChanged(); };
        }

        /// <summary>The editor whose Properties this is, or null for a shared (column) item.</summary>
        public BaseEdit OwnerEdit { get; internal set; }

        public string Name { get; set; }
        public bool AutoHeight { get; set; } = true;
        public bool AllowFocused { get; set; } = true;
        public AppearanceObject Appearance { get { return appearance; } }
        public bool ReadOnly { get { return readOnly; } set { readOnly = value; OnPropertiesChanged(); } }
        public bool Enabled { get { return enabled; } set { enabled = value; OnPropertiesChanged(); } }
        public BorderStyles BorderStyle { get { return borderStyle; } set { borderStyle = value; OnPropertiesChanged(); } }
        public DefaultBoolean AllowNullInput { get; set; } = DefaultBoolean.Default;
        public string NullText { get; set; } = "";
        public EditValueChangedFiringMode EditValueChangedFiringMode { get; set; }
        public ViewStyle StyleBorder { get; set; }

        /// <summary>A new editor of this item's kind, taking this item's settings.</summary>
        public virtual BaseEdit CreateEditor()
        {
            return new TextEdit();
        }

        /// <summary>Copies the settings and event handlers of another item.</summary>
        public virtual void Assign(RepositoryItem item)
        {
            BeginUpdate();
            try
            {
                Name = item.Name;
                AutoHeight = item.AutoHeight;
                AllowFocused = item.AllowFocused;
                readOnly = item.readOnly;
                enabled = item.enabled;
                borderStyle = item.borderStyle;
                AllowNullInput = item.AllowNullInput;
                NullText = item.NullText;
                EditValueChangedFiringMode = item.EditValueChangedFiringMode;
                StyleBorder = item.StyleBorder;
                appearance.BackColor = item.appearance.BackColor;
                appearance.Options.UseBackColor = item.appearance.Options.UseBackColor;
                EditValueChanged += item.EditValueChanged;
                EditValueChanging += item.EditValueChanging;
            }
            finally
            {
                EndUpdate();
            }
        }

        public void BeginInit() { BeginUpdate(); }
        public void EndInit() { EndUpdate(); }

        public void BeginUpdate() { initCount++; }

        public void EndUpdate()
        {
            if (initCount > 0 && --initCount == 0) OnPropertiesChanged();
        }

        protected bool IsUpdating { get { return initCount > 0; } }

        /// <summary>Tells the owning editor to show the current settings.</summary>
        protected internal void OnPropertiesChanged()
        {
            if (initCount == 0 && OwnerEdit != null) OwnerEdit.ApplyProperties();
        }

        protected internal virtual void RaiseEditValueChanged(EventArgs e)
        {
            if (EditValueChanged != null) EditValueChanged(OwnerEdit, e);
        }

        protected internal virtual void RaiseEditValueChanging(ChangingEventArgs e)
        {
            if (EditValueChanging != null) EditValueChanging(OwnerEdit, e);
        }
    }
}
