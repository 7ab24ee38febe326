using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevComponents.DotNetBar;

namespace GaltaVan.UI
{
    /// <summary>
    /// Knows every command and command set by id, builds menus, tool bars and context menus from
    /// command sets, and routes their commands to listeners. A command is asked first of the
    /// listener given with its menu, then along the controls from the one that owns the menu (or,
    /// for the main menu and bars, from the focused control of the active form or document) up to
    /// their form, then of the main form: at each control, of the listeners added for it with
    /// AddDocCommandListener and of the control itself when it is a listener. The first that
    /// handles the command decides. Whenever the application is idle, the state of every item
    /// shown is updated that way.
    /// </summary>
    public static class UICommandManager
    {
        private static readonly Dictionary<string, UICommand> commands = new Dictionary<string, UICommand>();
        private static readonly Dictionary<string, CommandData> defaultData = new Dictionary<string, CommandData>();
        private static readonly Dictionary<Control, List<IUICommandListener>> docListeners =
            new Dictionary<Control, List<IUICommandListener>>();
        private static readonly Dictionary<Control, CommandSet> assignedContextMenus = new Dictionary<Control, CommandSet>();
        private static readonly Dictionary<string, ToolStrip> mainBars = new Dictionary<string, ToolStrip>();
        private static readonly object syncRoot = new object();

        private static Form mainForm;
        private static ContainerControl activeForm;
        private static DotNetBarManager mainBarManager;
        private static MdiDocumentFormTracker documentFormTracker;

        internal static void registerCommand(UICommand command)
        {
            lock (syncRoot)
                commands[command.getId()] = command;
        }

        /// <summary>Registers the commands that the type holds in its public static fields.</summary>
        public static void addCommands(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                UICommand command = field.GetValue(null) as UICommand;
                if (command != null)
                    registerCommand(command);
            }
        }

        /// <summary>The command (or command set) of that id, or null.</summary>
        public static UICommand getCommand(string id)
        {
            UICommand command;
            lock (syncRoot)
                commands.TryGetValue(id, out command);
            return command;
        }

        public static CommandSet getCommandSet(string id)
        {
            return getCommand(id) as CommandSet;
        }

        /// <summary>Gives the command the data that it shows with where no other is given.</summary>
        public static void addDefaultCommandData(UICommand command, CommandData data)
        {
            lock (syncRoot)
                defaultData[command.getId()] = data;
        }

        internal static CommandData getDefaultCommandData(string id)
        {
            CommandData data;
            lock (syncRoot)
                defaultData.TryGetValue(id, out data);
            return data;
        }

        /// <summary>
        /// A copy of the command's default data, free to change. An id that no command has (the
        /// menus list some that only another program, or nothing, declares) gets a command of its
        /// own, which nothing handles, so it shows disabled.
        /// </summary>
        public static CommandData getCommandData(string id)
        {
            CommandData data = getDefaultCommandData(id);
            if (data != null)
                return data.Clone();
            return new CommandData(getCommand(id) ?? new UICommand(id));
        }

        public static CommandData getCommandData(UICommand command)
        {
            CommandData data = getDefaultCommandData(command.getId());
            return data != null ? data.Clone() : new CommandData(command);
        }

        public static Form MainForm
        {
            get { return mainForm; }
            set { mainForm = value; }
        }

        /// <summary>A form (such as a modeless dialog) whose controls get the main commands before the active document.</summary>
        public static ContainerControl ActiveForm
        {
            get { return activeForm; }
            set { activeForm = value; }
        }

        public static DotNetBarManager MainBarManager
        {
            get { return mainBarManager; }
            set { mainBarManager = value; }
        }

        public static void SetDocumentFormTracker(MdiDocumentFormTracker tracker)
        {
            documentFormTracker = tracker;
        }

        // ------------------------------------------------------------------ listeners

        /// <summary>Has the listener asked for commands wherever the control or one of its children leads.</summary>
        public static void AddDocCommandListener(Control control, IUICommandListener listener)
        {
            lock (syncRoot)
            {
                List<IUICommandListener> list;
                if (!docListeners.TryGetValue(control, out list))
                {
                    list = new List<IUICommandListener>();
                    docListeners[control] = list;
                    control.Disposed += Control_Disposed;
                }
                list.Add(listener);
            }
        }

        public static void RemoveDocCommandListener(Control control, IUICommandListener listener)
        {
            lock (syncRoot)
            {
                List<IUICommandListener> list;
                if (docListeners.TryGetValue(control, out list))
                {
                    list.Remove(listener);
                    if (list.Count == 0)
                        docListeners.Remove(control);
                }
            }
        }

        private static void Control_Disposed(object sender, EventArgs e)
        {
            lock (syncRoot)
            {
                docListeners.Remove((Control)sender);
                assignedContextMenus.Remove((Control)sender);
            }
        }

        /// <summary>The listeners to ask, in order, for a command of a menu owned by the control.</summary>
        internal static List<IUICommandListener> GetListeners(Control owner, IUICommandListener first)
        {
            List<IUICommandListener> result = new List<IUICommandListener>();
            if (first != null)
                result.Add(first);
            if (owner != null)
            {
                AddChain(result, owner);
            }
            else
            {
                ContainerControl form = activeForm;
                // Else a modal dialog that is shown: its context menus' commands are its own.
                if (form == null)
                    foreach (Form open in Application.OpenForms)
                        if (open.Modal && open.Visible)
                            form = open;
                if (form != null && !form.IsDisposed)
                    AddChain(result, FocusedControl(form));
                Form document = documentFormTracker != null ? documentFormTracker.ActiveDocumentForm
                    : (mainForm != null && mainForm.IsMdiContainer ? mainForm.ActiveMdiChild : null);
                if (document != null && document != form)
                    AddChain(result, FocusedControl(document));
            }
            if (mainForm != null && !mainForm.IsDisposed)
                AddChain(result, FocusedControl(mainForm));
            return result;
        }

        private static Control FocusedControl(ContainerControl form)
        {
            Control control = form;
            ContainerControl container = form;
            while (container != null && container.ActiveControl != null && container.ActiveControl != container)
            {
                control = container.ActiveControl;
                container = control as ContainerControl;
            }
            return control;
        }

        private static void AddChain(List<IUICommandListener> result, Control control)
        {
            for (; control != null; control = control.Parent)
            {
                List<IUICommandListener> list;
                lock (syncRoot)
                    list = docListeners.TryGetValue(control, out list) ? new List<IUICommandListener>(list) : null;
                if (list != null)
                    foreach (IUICommandListener listener in list)
                        if (!result.Contains(listener))
                            result.Add(listener);
                IUICommandListener self = control as IUICommandListener;
                if (self != null && !result.Contains(self))
                    result.Add(self);
            }
        }

        /// <summary>Has the listeners of the main menu and bars update the command; false when none handles it.</summary>
        public static bool UpdateCommand(CommandUpdater updater, UICommand command)
        {
            return Update(GetListeners(null, null), updater, command);
        }

        /// <summary>
        /// Runs the command through the listeners of the main menu and bars, if one of them
        /// enables it; false when it did not run.
        /// </summary>
        public static bool InvokeCommand(UICommand command, CommandState state)
        {
            return Invoke(GetListeners(null, null), command, state);
        }

        internal static bool Update(List<IUICommandListener> listeners, CommandUpdater updater, UICommand command)
        {
            updater.setCommand(command);
            foreach (IUICommandListener listener in listeners)
                if (listener.updateCommand(command, updater))
                    return true;
            return false;
        }

        internal static bool Invoke(List<IUICommandListener> listeners, UICommand command, CommandState state)
        {
            if (state == null)
                state = new CommandState(command);
            foreach (IUICommandListener listener in listeners)
            {
                // The updater is of the kind the command shows as, since listeners cast it so.
                CommandUpdater updater = state is ComboBoxCommandState ? new ComboBoxCommandUpdater(command)
                    : state is ItemsCommandState ? new ItemsCommandUpdater(command) : new CommandUpdater(command);
                if (listener.updateCommand(command, updater))
                {
                    if (!updater.Enabled)
                        return false;
                    return listener.processCommand(command, state);
                }
            }
            foreach (IUICommandListener listener in listeners)
                if (listener.processCommand(command, state))
                    return true;
            return false;
        }

        /// <summary>Runs the command whose shortcut the key is, if it is enabled.</summary>
        public static bool ProcessCmdKey(ref Message msg, Keys key)
        {
            if (key == Keys.None)
                return false;
            List<CommandData> candidates = new List<CommandData>();
            lock (syncRoot)
                foreach (CommandData data in defaultData.Values)
                    if (data.Shortcut == key)
                        candidates.Add(data);
            foreach (CommandData data in candidates)
            {
                UICommand command = data.getCommand();
                if (command != null && Invoke(GetListeners(null, null), command, null))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ menus and bars

        public static object AddMainMenu(CommandSet set)
        {
            MenuStrip strip = new MenuStrip();
            strip.Name = set.getId();
            CommandItems.Fill(strip.Items, set, null, null, true);
            mainForm.Controls.Add(strip);
            mainForm.MainMenuStrip = strip;
            return strip;
        }

        public static object AddMainBar(string setId, bool visible)
        {
            return AddMainBar(getCommandSet(setId), visible);
        }

        /// <summary>Adds a tool bar of the set at the top of the main form.</summary>
        public static object AddMainBar(CommandSet set, bool visible)
        {
            RemoveMainBar(set.getId());
            Form parent = mainBarManager != null && mainBarManager.ParentForm != null ? mainBarManager.ParentForm : mainForm;
            ToolStrip strip = CreateBar(set, null, null);
            strip.Visible = visible;
            parent.Controls.Add(strip);
            mainBars[set.getId()] = strip;
            return strip;
        }

        public static void RemoveMainBar(string setId)
        {
            ToolStrip strip;
            if (mainBars.TryGetValue(setId, out strip))
            {
                mainBars.Remove(setId);
                if (strip.Parent != null)
                    strip.Parent.Controls.Remove(strip);
                strip.Dispose();
            }
        }

        /// <summary>Adds a tool bar of the set at the top of the control; its commands start at the control.</summary>
        public static object AddControlBar(Control control, CommandSet set)
        {
            ToolStrip strip = CreateBar(set, control, null);
            control.Controls.Add(strip);
            return strip;
        }

        public static object AddDocumentBar(Form form, string setId)
        {
            return AddDocumentBar(form, setId, true);
        }

        /// <summary>Adds a tool bar of the set to the document form; its commands start at the form.
        /// A set that the application has not made gives no bar (null).</summary>
        public static object AddDocumentBar(Form form, string setId, bool visible)
        {
            CommandSet set = getCommandSet(setId);
            if (set == null)
                return null;
            ToolStrip strip = CreateBar(set, form, null);
            strip.Visible = visible;
            form.Controls.Add(strip);
            return strip;
        }

        /// <summary>Adds a menu bar of the set to the document form (merged into the main menu of an MDI parent).</summary>
        public static object AddDocumentMenu(Form form, string setId)
        {
            if (getCommandSet(setId) == null)
                return null;
            MenuStrip strip = new MenuStrip();
            strip.Name = setId;
            CommandItems.Fill(strip.Items, getCommandSet(setId), form, null, true);
            form.Controls.Add(strip);
            form.MainMenuStrip = strip;
            return strip;
        }

        private static ToolStrip CreateBar(CommandSet set, Control owner, IUICommandListener listener)
        {
            ToolStrip strip = new ToolStrip();
            strip.Name = set.getId();
            strip.Dock = DockStyle.Top;
            CommandItems.Fill(strip.Items, set, owner, listener, false);
            return strip;
        }

        // ------------------------------------------------------------------ context menus

        public static void AssignContextMenu(Control control, CommandSet set)
        {
            AssignContextMenu(control, set, null);
        }

        /// <summary>Gives the control a context menu of the set (none for null); the listener is asked first.</summary>
        public static void AssignContextMenu(Control control, CommandSet set, IUICommandListener listener)
        {
            lock (syncRoot)
            {
                if (set == null)
                    assignedContextMenus.Remove(control);
                else
                {
                    if (!assignedContextMenus.ContainsKey(control) && !docListeners.ContainsKey(control))
                        control.Disposed += Control_Disposed;
                    assignedContextMenus[control] = set;
                }
            }
            ContextMenuStrip old = control.ContextMenuStrip;
            control.ContextMenuStrip = set == null ? null : CreateContextMenuStrip(set, control, listener);
            if (old != null)
                old.Dispose();
        }

        public static CommandSet GetAssignedContextMenu(Control control)
        {
            CommandSet set;
            lock (syncRoot)
                assignedContextMenus.TryGetValue(control, out set);
            return set;
        }

        /// <summary>Shows a context menu of the set at a point of the screen; the listener is asked first.</summary>
        public static void ShowContextMenu(Point screenPoint, CommandSet set, IUICommandListener listener)
        {
            ContextMenuStrip menu = CreateContextMenuStrip(set, null, listener);
            menu.Closed += delegate { menu.BeginInvoke(new MethodInvoker(menu.Dispose)); };
            menu.Show(screenPoint);
        }

        private static ContextMenuStrip CreateContextMenuStrip(CommandSet set, Control owner, IUICommandListener listener)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Opening += delegate
            {
                menu.Items.Clear();
                CommandItems.Fill(menu.Items, set, owner, listener, true);
                CommandItems.UpdateAll(menu.Items);
            };
            // An item needs to be there for the menu to open at all.
            menu.Items.Add(new ToolStripSeparator());
            return menu;
        }

        /// <summary>A context menu of the set for a bar manager's ContextMenus, to be given to controls by name.</summary>
        public static ButtonItem CreateContextMenu(CommandSet set, bool largeImages, string name)
        {
            ButtonItem menu = new ButtonItem(name);
            foreach (CommandData data in set.Entries)
            {
                UICommand command = data.getCommand();
                if (command == null || command == UICommand.SEPARATOR)
                    continue;
                ButtonItem item = new ButtonItem(command.getId(), data.Text);
                item.Click += delegate { InvokeCommand(command, null); };
                menu.SubItems.Add(item);
            }
            return menu;
        }
    }
}
