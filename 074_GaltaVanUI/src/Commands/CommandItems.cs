/*
 * Builds ToolStrip items from command sets and keeps them in step with the commands' listeners.
 * Fill turns each CommandData entry into a menu item, button, split or drop-down button, combo box
 * or item list. It stores a Binding in the item's Tag and records the item in a shared list. The
 * first Fill hooks Application.Idle once; after that, each idle pass runs Update on the listed
 * items whose strip is visible. Choosing an item invokes its command through UICommandManager on
 * the listeners the Binding gathers. Sub-sets and item lists rebuild their drop-down entries each
 * time they open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>
    /// Builds the menu and tool bar items of command sets, runs their commands when they are
    /// chosen, and updates the state of every item shown whenever the application is idle.
    /// </summary>
    internal static class CommandItems
    {
        /// <summary>What an item shows and whom it asks.</summary>
        private sealed class Binding
        {
            /// <summary>
            /// Data is the entry as placed in the set. Command is what its getCommand returned when
            /// the item was made.
            /// </summary>
            internal CommandData Data;
            internal UICommand Command;
            internal Control Owner;
            internal IUICommandListener Listener;

            /// <summary>
            /// Called afresh at every invoke and update rather than kept, so the listeners are
            /// looked up when they are needed.
            /// </summary>
            internal List<IUICommandListener> Listeners()
            {
                return UICommandManager.GetListeners(Owner, Listener);
            }
        }

        /// <summary>
        /// Holds every item made here until it is disposed. It is locked because Idle handlers may
        /// run on the message loops of several threads.
        /// </summary>
        private static readonly List<ToolStripItem> shown = new List<ToolStripItem>();
        /// <summary>
        /// Set by the first HookIdle and never cleared, so the Idle handler is added only once.
        /// </summary>
        private static bool idleHooked;

        internal static void Fill(ToolStripItemCollection items, CommandSet set, Control owner,
            IUICommandListener listener, bool menu)
        {
            // A null set adds nothing and hooks nothing.
            if (set == null)
                return;
            foreach (CommandData data in set.Entries)
            {
                ToolStripItem item = CreateItem(data, owner, listener, menu);
                // Entries whose getCommand returns null are skipped.
                if (item != null)
                    items.Add(item);
            }
            // Runs after every Fill but subscribes only the first time.
            HookIdle();
        }

        private static ToolStripItem CreateItem(CommandData data, Control owner, IUICommandListener listener, bool menu)
        {
            UICommand command = data.getCommand();
            if (command == null)
                return null;
            // A separator returns before any Binding is made, so it is never listed in shown and
            // never updated.
            if (command == UICommand.SEPARATOR)
                return new ToolStripSeparator();

            Binding binding = new Binding { Data = data, Command = command, Owner = owner, Listener = listener };
            ToolStripItem item;
            CommandSet subSet = command as CommandSet;
            if (subSet != null)
                item = CreateSubSetItem(subSet, binding, menu);
            else if (data is ComboBoxCommandData)
                item = CreateComboBox((ComboBoxCommandData)data, binding);
            else if (data is ItemsCommandData)
                item = CreateItemsButton(binding, menu);
            else
            {
                // A plain command runs with a fresh CommandState on every click.
                item = menu ? (ToolStripItem)new ToolStripMenuItem() : new ToolStripButton();
                item.Click += delegate { UICommandManager.Invoke(binding.Listeners(), command, new CommandState(command)); };
            }
            item.Name = command.getId();
            // On a combo item, Text would change the combo's own text, so only other items get the
            // entry's label.
            if (ComboOf(item) == null)
                item.Text = data.Text;
            item.ToolTipText = data.ToolTipText;
            item.Image = data.Image;
            // Tool bar items that have an image show only the image.
            if (!menu && item.Image != null)
                item.DisplayStyle = ToolStripItemDisplayStyle.Image;
            ToolStripMenuItem menuItem = item as ToolStripMenuItem;
            if (menuItem != null && data.Shortcut != Keys.None)
                menuItem.ShortcutKeys = data.Shortcut;
            // Update and the combo's change handler read this Tag to find the command and its
            // listeners.
            item.Tag = binding;
            lock (shown)
                shown.Add(item);
            // Disposal takes the item off the list, so clearing a drop-down also drops its old
            // entries from the idle updates.
            item.Disposed += delegate { lock (shown) shown.Remove(item); };
            return item;
        }

        private static ToolStripItem CreateSubSetItem(CommandSet subSet, Binding binding, bool menu)
        {
            ToolStripDropDownItem item;
            // In a menu, a sub-set is a plain sub-menu. On a tool bar, an AutoDefaultCommandSet or
            // a set with a default entry becomes a split button whose button part runs that
            // default.
            if (menu)
                item = new ToolStripMenuItem();
            else if (subSet is AutoDefaultCommandSet || HasDefault(subSet))
            {
                ToolStripSplitButton split = new ToolStripSplitButton();
                split.ButtonClick += delegate
                {
                    // The default is looked up at click time, so a later change of default in the
                    // set takes effect without rebuilding the item.
                    CommandData entry = DefaultEntry(subSet);
                    if (entry != null && entry.getCommand() != null)
                        UICommandManager.Invoke(binding.Listeners(), entry.getCommand(), new CommandState(entry.getCommand()));
                };
                item = split;
            }
            else
                item = new ToolStripDropDownButton();
            // The entries are made when the drop-down opens, so a dynamic set shows them as they are then.
            item.DropDownItems.Add(new ToolStripSeparator());
            // The placeholder separator gives the item a drop-down to open before any entries
            // exist, and the first ClearItems disposes it.
            item.DropDownOpening += delegate
            {
                // The old entries are disposed, which also removes them from shown.
                ClearItems(item.DropDownItems);
                // Sub-entries are always built as menu items, with the same owner and listener as
                // the parent.
                Fill(item.DropDownItems, subSet, binding.Owner, binding.Listener, true);
                // The new entries are updated at once, so they show their current state when they
                // appear rather than at the next idle pass.
                UpdateAll(item.DropDownItems);
            };
            return item;
        }

        private static bool HasDefault(CommandSet set)
        {
            return DefaultEntry(set) != null;
        }

        private static CommandData DefaultEntry(CommandSet set)
        {
            // The first entry flagged as default wins; a set with none gives null.
            foreach (CommandData entry in set.Entries)
                if (entry.IsDefaultCommand)
                    return entry;
            return null;
        }

        private static ToolStripItem CreateComboBox(ComboBoxCommandData data, Binding binding)
        {
            // A command whose data makes its own combo box (such as a FaceNameEdit) gets it hosted as it is.
            ComboBox combo = data.CreateComboBox();
            ToolStripItem item;
            // When the data makes no combo box of its own, a ToolStripComboBox is used, and its
            // inner combo gets the same setup.
            if (combo == null)
            {
                ToolStripComboBox box = new ToolStripComboBox();
                combo = box.ComboBox;
                item = box;
            }
            else
                item = new ToolStripControlHost(combo);
            combo.Items.AddRange(data.Items);
            // The default is selected before SelectedIndexChanged is hooked, so this first
            // selection invokes nothing.
            combo.SelectedItem = data.DefaultItem;
            // With an Editor, free typing is allowed; without one, only list entries can be
            // chosen.
            combo.DropDownStyle = data.Editor != null ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            // A width of zero or less keeps the item's default size.
            if (data.Width > 0)
                item.Size = new System.Drawing.Size(data.Width, item.Height);
            if (data.DropDownWidth > 0)
                combo.DropDownWidth = data.DropDownWidth;
            item.Tag = binding;
            combo.SelectedIndexChanged += delegate
            {
                // A null Tag marks a selection made by SetSelectedQuietly, which must not be sent
                // back to the listeners as a command.
                if (item.Tag != null && combo.SelectedItem != null)
                    UICommandManager.Invoke(binding.Listeners(), binding.Command,
                        new ComboBoxCommandState(binding.Command, combo.SelectedItem, combo));
            };
            if (data.Editor != null)
            {
                // Enter parses the typed text and invokes the command only when parseString
                // returns an object, and the key is consumed either way. Printable characters that
                // filterChar rejects are dropped, while control characters such as Backspace
                // always pass.
                combo.KeyPress += delegate(object sender, KeyPressEventArgs e)
                {
                    if (e.KeyChar == '\r')
                    {
                        object entry = data.Editor.parseString(combo.Text);
                        if (entry != null)
                            UICommandManager.Invoke(binding.Listeners(), binding.Command,
                                new ComboBoxCommandState(binding.Command, entry, combo));
                        e.Handled = true;
                    }
                    else if (!char.IsControl(e.KeyChar) && !data.Editor.filterChar(e.KeyChar))
                        e.Handled = true;
                };
            }
            return item;
        }

        /// <summary>The combo box of a combo box command's item; null for other items.</summary>
        internal static ComboBox ComboOf(ToolStripItem item)
        {
            ToolStripComboBox box = item as ToolStripComboBox;
            if (box != null)
                return box.ComboBox;
            ToolStripControlHost host = item as ToolStripControlHost;
            // A hosted control that is not a ComboBox gives null.
            return host != null ? host.Control as ComboBox : null;
        }

        private static ToolStripItem CreateItemsButton(Binding binding, bool menu)
        {
            ToolStripDropDownItem item = menu ? (ToolStripDropDownItem)new ToolStripMenuItem() : new ToolStripDropDownButton();
            item.DropDownItems.Add(new ToolStripSeparator());
            item.DropDownOpening += delegate
            {
                ClearItems(item.DropDownItems);
                // The entries come from an updater that the listeners fill at opening time. Each
                // entry is labelled with Convert.ToString.
                ItemsCommandUpdater updater = new ItemsCommandUpdater(binding.Command);
                UICommandManager.Update(binding.Listeners(), updater, binding.Command);
                foreach (object entry in updater.getItems())
                {
                    // Each click handler captures its own entry, so choosing one sends that object
                    // in the ItemsCommandState.
                    object chosen = entry;
                    ToolStripMenuItem entryItem = new ToolStripMenuItem(Convert.ToString(entry));
                    // All entries share the command's single enabled state.
                    entryItem.Enabled = updater.Enabled;
                    entryItem.Click += delegate
                    {
                        UICommandManager.Invoke(binding.Listeners(), binding.Command,
                            new ItemsCommandState(binding.Command, chosen));
                    };
                    item.DropDownItems.Add(entryItem);
                }
            };
            return item;
        }

        private static void ClearItems(ToolStripItemCollection items)
        {
            // The items are copied out and the collection is cleared before each item is disposed,
            // so the loop never walks a collection that disposal changes.
            ToolStripItem[] old = new ToolStripItem[items.Count];
            items.CopyTo(old, 0);
            items.Clear();
            foreach (ToolStripItem item in old)
                item.Dispose();
        }

        private static void HookIdle()
        {
            if (idleHooked)
                return;
            idleHooked = true;
            Application.Idle += delegate { UpdateShown(); };
        }

        /// <summary>Updates every item shown in a visible menu or bar of the calling thread (Mono raises
        /// Application.Idle on the message loops of all threads).</summary>
        internal static void UpdateShown()
        {
            ToolStripItem[] items;
            // The list is copied under the lock so that Update runs without holding it and
            // Disposed handlers can still take the lock.
            lock (shown)
                items = shown.ToArray();
            foreach (ToolStripItem item in items)
            {
                ToolStrip strip = item.Owner;
                // Skips items that sit on no strip, items of hidden strips, disposed items, and
                // items whose strip belongs to another thread.
                if (strip != null && strip.Visible && !item.IsDisposed && !strip.InvokeRequired)
                    Update(item);
            }
        }

        internal static void UpdateAll(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
                Update(item);
        }

        /// <summary>Asks the listeners of the item's command for its state and shows it.</summary>
        internal static void Update(ToolStripItem item)
        {
            Binding binding = item.Tag as Binding;
            // Sets are not updated here; their entries are updated each time the drop-down opens.
            if (binding == null || binding.Command is CommandSet)
                return;
            // The updater's type matches the data's kind, so the listeners can fill in a combo
            // selection or an item list.
            CommandUpdater updater = binding.Data is ComboBoxCommandData
                ? new ComboBoxCommandUpdater(binding.Command)
                : binding.Data is ItemsCommandData ? new ItemsCommandUpdater(binding.Command) : new CommandUpdater(binding.Command);
            UICommandManager.Update(binding.Listeners(), updater, binding.Command);
            // Each property is written only when it differs, so an idle pass with nothing new
            // changes nothing.
            if (item.Enabled != updater.Enabled)
                item.Enabled = updater.Enabled;
            // A null text or tool tip from the updater falls back to the entry's own data.
            string text = updater.Text ?? binding.Data.Text;
            ComboBox box = ComboOf(item);
            if (item.Text != text && box == null)
                item.Text = text;
            string toolTip = updater.ToolTipText ?? binding.Data.ToolTipText;
            if (item.ToolTipText != toolTip)
                item.ToolTipText = toolTip;
            ToolStripMenuItem menuItem = item as ToolStripMenuItem;
            // Menu items and buttons both mirror the command's check state.
            if (menuItem != null && menuItem.CheckState != updater.CheckState)
                menuItem.CheckState = updater.CheckState;
            ToolStripButton button = item as ToolStripButton;
            if (button != null && button.CheckState != updater.CheckState)
                button.CheckState = updater.CheckState;
            ComboBoxCommandUpdater comboUpdater = updater as ComboBoxCommandUpdater;
            // A focused combo is left alone so an idle pass does not overwrite what is being typed
            // or chosen.
            if (comboUpdater != null && box != null && comboUpdater.SelectedItemSet && !box.Focused)
            {
                object selected = comboUpdater.SelectedItem;
                // A string is matched by ToString against the list, so a selected value of "12"
                // picks the list object whose text is "12".
                if (selected is string)
                    foreach (object entry in box.Items)
                        if (entry.ToString() == (string)selected)
                            selected = entry;
                // A value missing from the list is shown as the combo's text; otherwise it is
                // selected without invoking the command.
                if (!box.Items.Contains(selected) && selected != null)
                    box.Text = selected.ToString();
                else if (box.SelectedItem != selected)
                    SetSelectedQuietly(item, box, selected);
            }
        }

        private static void SetSelectedQuietly(ToolStripItem item, ComboBox box, object selected)
        {
            Binding binding = (Binding)item.Tag;
            // Clearing the Tag makes the SelectedIndexChanged handler skip its invoke while the
            // selection is set, and the Tag is restored afterwards.
            item.Tag = null;
            box.SelectedItem = selected;
            item.Tag = binding;
        }
    }
}
