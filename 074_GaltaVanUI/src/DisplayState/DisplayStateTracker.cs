using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>
    /// Follows whether the controls of the forms it tracks are in view: shown, with every parent
    /// shown (a tab page only while it is selected), in a form that is not minimized and, with
    /// filled MDI children, is the active child. Whenever that changes for a control, the control
    /// is told (OnShow/OnHide) when it is an <see cref="IDisplayStateListener"/>, and the handlers
    /// added for it are called.
    /// </summary>
    public static class DisplayStateTracker
    {
        private static readonly Dictionary<Control, bool> states = new Dictionary<Control, bool>();
        private static readonly Dictionary<Control, DisplayStateEventHandler> handlers =
            new Dictionary<Control, DisplayStateEventHandler>();
        private static readonly HashSet<Control> hooked = new HashSet<Control>();
        private static readonly HashSet<Form> trackedForms = new HashSet<Form>();
        private static bool usingFilledMdiChildren;

        /// <summary>Whether MDI children fill their parent, so that only the active one is in view.</summary>
        public static bool UsingFilledMdiChildren
        {
            get { return usingFilledMdiChildren; }
            set { usingFilledMdiChildren = value; }
        }

        /// <summary>Tracks the form's controls (and, for an MDI parent, its children) from now on.</summary>
        public static void TrackForm(Form form)
        {
            if (!trackedForms.Add(form))
                return;
            form.Activated += Changed;
            form.Deactivate += Changed;
            form.Resize += Changed;
            form.MdiChildActivate += MdiChildActivate;
            form.Disposed += delegate { trackedForms.Remove(form); };
            Hook(form);
            Refresh(form);
        }

        /// <summary>Whether the control is in view now.</summary>
        public static bool IsVisible(Control control)
        {
            if (control.IsDisposed || !control.Visible)
                return false;
            for (Control c = control; c != null; c = c.Parent)
            {
                if (!c.Visible)
                    return false;
                TabPage page = c as TabPage;
                if (page != null && page.Parent is TabControl && ((TabControl)page.Parent).SelectedTab != page)
                    return false;
                Form form = c as Form;
                if (form != null)
                {
                    if (form.WindowState == FormWindowState.Minimized)
                        return false;
                    if (usingFilledMdiChildren && form.IsMdiChild && form.MdiParent.ActiveMdiChild != form)
                        return false;
                }
            }
            return true;
        }

        public static void AddOnDisplayStateChanged(Control control, DisplayStateEventHandler handler)
        {
            DisplayStateEventHandler existing;
            handlers.TryGetValue(control, out existing);
            handlers[control] = existing + handler;
            Hook(control);
            if (!states.ContainsKey(control))
                states[control] = IsVisible(control);
        }

        public static void RemoveOnDisplayStateChanged(Control control, DisplayStateEventHandler handler)
        {
            DisplayStateEventHandler existing;
            if (handlers.TryGetValue(control, out existing))
            {
                existing -= handler;
                if (existing == null)
                    handlers.Remove(control);
                else
                    handlers[control] = existing;
            }
        }

        private static void Hook(Control control)
        {
            if (!hooked.Add(control))
                return;
            control.VisibleChanged += Changed;
            control.ParentChanged += Changed;
            control.ControlAdded += ControlAdded;
            control.ControlRemoved += ControlRemoved;
            control.Disposed += Disposed;
            TabControl tabs = control as TabControl;
            if (tabs != null)
                tabs.SelectedIndexChanged += Changed;
            if (control is MdiClient)
                control.Layout += MdiClientLayout;
            foreach (Control child in control.Controls)
                Hook(child);
        }

        private static void ControlAdded(object sender, ControlEventArgs e)
        {
            Hook(e.Control);
            Refresh(e.Control);
        }

        private static void ControlRemoved(object sender, ControlEventArgs e)
        {
            Refresh(e.Control);
        }

        private static void Disposed(object sender, EventArgs e)
        {
            Control control = (Control)sender;
            Refresh(control);
            hooked.Remove(control);
            states.Remove(control);
            handlers.Remove(control);
        }

        private static void MdiChildActivate(object sender, EventArgs e)
        {
            foreach (Form child in ((Form)sender).MdiChildren)
            {
                Hook(child);
                Refresh(child);
            }
        }

        /// <summary>
        /// Mono brings an MDI child to the front (BringToFront, as a device window is shown again)
        /// without MdiChildActivate, yet makes it the active child: the client's layout follows.
        /// </summary>
        private static void MdiClientLayout(object sender, LayoutEventArgs e)
        {
            Form form = ((Control)sender).Parent as Form;
            if (form != null)
                MdiChildActivate(form, e);
        }

        private static void Changed(object sender, EventArgs e)
        {
            Control control = (Control)sender;
            Refresh(control);
            Form form = control as Form;
            if (form != null && form.IsMdiContainer)
                MdiChildActivate(form, e);
        }

        /// <summary>Tells the control and its children whose display state has changed.</summary>
        private static void Refresh(Control control)
        {
            bool wasKnown;
            bool previous;
            wasKnown = states.TryGetValue(control, out previous);
            bool visible = IsVisible(control);
            bool interested = control is IDisplayStateListener || handlers.ContainsKey(control);
            if (interested)
            {
                states[control] = visible;
                if (visible != previous || (!wasKnown && visible))
                    Notify(control, visible);
            }
            foreach (Control child in control.Controls)
                Refresh(child);
        }

        private static void Notify(Control control, bool visible)
        {
            IDisplayStateListener listener = control as IDisplayStateListener;
            if (listener != null)
            {
                if (visible)
                    listener.OnShow();
                else
                    listener.OnHide();
            }
            DisplayStateEventHandler handler;
            if (handlers.TryGetValue(control, out handler))
                handler(control, new DisplayStateEventArgs(control, visible));
        }
    }
}
