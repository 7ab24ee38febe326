/*
 * Exercises the UI command framework on real WinForms controls. UICommandManager routes a command
 * to the IUICommandListener registered on a control or its form, builds a ToolStrip from a command
 * set, refreshes item state on Application idle, and lets a split button run its set's last used
 * entry. Further tests cover DisplayStateTracker on tab changes, ModeTracker's permanent and
 * temporary modes, CommandEdit's Tab and Enter keys, and SingletonApplicationContext passing a
 * later start's arguments to the running instance. Static state on UICommandManager and SingleApp
 * is reset in finally or kept apart by unique names.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.UI;
using GaltaVan.ApplicationFramework;

namespace GaltaVan.Tests.UI
{
    public class CommandTests
    {
        /// <summary>Handles one command: enables it as told, checks it as told and counts its runs.</summary>
        class Listener : IUICommandListener
        {
            readonly UICommand command;
            public bool Enabled = true;
            public bool Checked;
            public int Runs;
            public CommandState LastState;

            public Listener(UICommand command)
            {
                this.command = command;
            }

            /// <summary>
            /// Declines every command but its own by returning false, which is how the form's
            /// listener in the first test stays out; for its own command it reports the Enabled and
            /// Checked fields as they stand when asked.
            /// </summary>
            public bool updateCommand(UICommand cmd, CommandUpdater cu)
            {
                if (cmd != command)
                    return false;
                cu.Enabled = Enabled;
                cu.Checked = Checked;
                return true;
            }

            /// <summary>
            /// Counts a run only for its own command and keeps the state it was run with, which the
            /// first test reads back through getCommand.
            /// </summary>
            public bool processCommand(UICommand cmd, CommandState cmdState)
            {
                if (cmd != command)
                    return false;
                Runs++;
                LastState = cmdState;
                return true;
            }
        }

        [Test]
        public void ControlBarButtonRunsTheCommandOfTheListenerOfItsControl()
        {
            UICommand command = new UICommand("testBarCommand");
            using (Form form = new Form())
            {
                Panel panel = new Panel();
                form.Controls.Add(panel);
                Listener other = new Listener(new UICommand("testOtherCommand"));
                Listener listener = new Listener(command);
                // The form's listener handles another command and the panel's handles the bar's;
                // the bar sits on the panel, and only the panel's listener may run, so other.Runs
                // must stay 0.
                UICommandManager.AddDocCommandListener(form, other);
                UICommandManager.AddDocCommandListener(panel, listener);
                ToolStrip bar = (ToolStrip)UICommandManager.AddControlBar(panel, new StaticCommandSet(command));
                form.Show();

                bar.Items[0].PerformClick();

                Assert.AreEqual(1, listener.Runs);
                Assert.AreSame(command, listener.LastState.getCommand());
                Assert.AreEqual(0, other.Runs);
            }
        }

        [Test]
        public void DisabledCommandDoesNotRun()
        {
            UICommand command = new UICommand("testDisabledCommand");
            using (Form form = new Form())
            {
                Listener listener = new Listener(command) { Enabled = false };
                UICommandManager.AddDocCommandListener(form, listener);
                // Set for the test and cleared in finally, since MainForm is static and the form
                // is disposed at the end of the using block.
                UICommandManager.MainForm = form;
                try
                {
                    // A disabled command is not run: InvokeCommand returns false and the count
                    // stays 0, and once the command is enabled the same call returns true.
                    Assert.IsFalse(UICommandManager.InvokeCommand(command, null));
                    Assert.AreEqual(0, listener.Runs);

                    listener.Enabled = true;
                    Assert.IsTrue(UICommandManager.InvokeCommand(command, null));
                    Assert.AreEqual(1, listener.Runs);
                }
                finally
                {
                    UICommandManager.MainForm = null;
                }
            }
        }

        [Test]
        public void IdleUpdatesEnabledAndCheckedStateOfShownItems()
        {
            UICommand command = new UICommand("testIdleCommand");
            using (Form form = new Form())
            {
                Listener listener = new Listener(command) { Enabled = false };
                UICommandManager.AddDocCommandListener(form, listener);
                ToolStrip bar = (ToolStrip)UICommandManager.AddControlBar(form, new StaticCommandSet(command));
                form.Show();
                ToolStripButton button = (ToolStripButton)bar.Items[0];

                // RaiseIdle fires the Idle event at once; after each call the shown button must
                // carry the listener's current Enabled and Checked values.
                Application.RaiseIdle(EventArgs.Empty);
                Assert.IsFalse(button.Enabled);
                Assert.IsFalse(button.Checked);

                listener.Enabled = true;
                listener.Checked = true;
                Application.RaiseIdle(EventArgs.Empty);
                Assert.IsTrue(button.Enabled);
                Assert.IsTrue(button.Checked);
            }
        }

        [Test]
        public void SubSetIsFoundByIdAndItsDefaultEntryFollowsTheLastUsed()
        {
            UICommand first = new UICommand("testCalcFirst");
            UICommand second = new UICommand("testCalcSecond");
            AutoDefaultCommandSet calculations = new AutoDefaultCommandSet("testCalculations");
            // The trailing true, given only for First, makes it the entry the split button runs
            // before any other is used; the tool bar refers to the sub set only by its id.
            calculations.add(new CommandData(first.getId(), "First", null, null, null, null, true));
            calculations.add(new CommandData(second.getId(), "Second", null, null, null, null));
            StaticCommandSet toolBar = new StaticCommandSet("testToolBar");
            toolBar.add("testCalculations");

            using (Form form = new Form())
            {
                Listener firstListener = new Listener(first);
                Listener secondListener = new Listener(second);
                UICommandManager.AddDocCommandListener(form, firstListener);
                UICommandManager.AddDocCommandListener(form, secondListener);
                ToolStrip bar = (ToolStrip)UICommandManager.AddControlBar(form, UICommandManager.getCommandSet("testToolBar"));
                form.Show();
                ToolStripSplitButton split = (ToolStripSplitButton)bar.Items[0];

                // The first click runs the default, First; after SetLastUsed(second) the same
                // click runs Second, so each listener runs exactly once.
                split.PerformButtonClick();
                ((AutoDefaultCommandSet)UICommandManager.getCommand("testCalculations")).SetLastUsed(second);
                split.PerformButtonClick();

                Assert.AreEqual(1, firstListener.Runs);
                Assert.AreEqual(1, secondListener.Runs);
            }
        }

        /// <summary>A control that records what it is told of its display state.</summary>
        class ShowRecorder : Control, IDisplayStateListener
        {
            public readonly List<string> Calls = new List<string>();

            void IDisplayStateListener.OnShow()
            {
                Calls.Add("show");
            }

            void IDisplayStateListener.OnHide()
            {
                Calls.Add("hide");
            }
        }

        [Test]
        public void DisplayStateListenerIsToldWhenItsTabPageIsSelectedOrLeft()
        {
            using (Form form = new Form())
            {
                TabControl tabs = new TabControl();
                TabPage first = new TabPage("first");
                TabPage second = new TabPage("second");
                tabs.TabPages.Add(first);
                tabs.TabPages.Add(second);
                ShowRecorder recorder = new ShowRecorder();
                second.Controls.Add(recorder);
                form.Controls.Add(tabs);
                // The recorder sits on the second page, which is not selected when the form shows,
                // so nothing is recorded yet.
                DisplayStateTracker.TrackForm(form);
                form.Show();
                Assert.IsEmpty(recorder.Calls);

                // Selecting its page gives show, and leaving it for the first page gives hide, in
                // that order.
                tabs.SelectedTab = second;
                tabs.SelectedTab = first;

                CollectionAssert.AreEqual(new[] { "show", "hide" }, recorder.Calls);
            }
        }

        /// <summary>
        /// Records entering and leaving, and returns CanChange from canChangeMode so a test can
        /// make the mode refuse to be left.
        /// </summary>
        class Mode : IUIMode
        {
            public bool CanChange = true;
            public readonly List<string> Calls = new List<string>();
            public void onEnterMode(IUIMode previousMode) { Calls.Add("enter"); }
            public void onLeaveMode(IUIMode newMode) { Calls.Add("leave"); }
            public bool canChangeMode() { return CanChange; }
        }

        class PermanentMode : Mode, IPermanentMode
        {
            public void onEnterTemporaryMode(IUIMode temporaryMode) { Calls.Add("temporary"); }
            public void onRestoreMode(IUIMode fromTemporaryMode) { Calls.Add("restore"); }
        }

        [Test]
        public void LeavingTemporaryModeRestoresThePermanentModeUnlessItRefuses()
        {
            ModeTracker tracker = new ModeTracker();
            PermanentMode pan = new PermanentMode();
            Mode tool = new Mode { CanChange = false };
            List<IUIMode> changedTo = new List<IUIMode>();
            tracker.ModeChanged += (source, e) => changedTo.Add(e.ToMode);

            // true enters pan as the permanent mode, and false enters tool as a temporary mode
            // over it, which calls pan's onEnterTemporaryMode.
            tracker.enterMode(pan, true);
            Assert.IsTrue(tracker.enterMode(tool, false));
            // tool refuses through canChangeMode, so leaveMode(false) returns false and tool
            // stays; leaveMode(true) leaves anyway, restores pan and fires ModeChanged for pan a
            // second time.
            Assert.IsFalse(tracker.leaveMode(false));
            Assert.AreSame(tool, tracker.getCurrentMode());
            Assert.IsTrue(tracker.leaveMode(true));

            Assert.AreSame(pan, tracker.getCurrentMode());
            CollectionAssert.AreEqual(new[] { "enter", "temporary", "restore" }, pan.Calls);
            CollectionAssert.AreEqual(new[] { "enter", "leave" }, tool.Calls);
            CollectionAssert.AreEqual(new IUIMode[] { pan, tool, pan }, changedTo);
        }

        [Test]
        public void CommandEditHandsOnTheEnteredLineAndCompletesOnTab()
        {
            using (Form form = new Form())
            {
                CommandEdit edit = new CommandEdit();
                form.Controls.Add(edit);
                form.Show();
                string processed = null;
                edit.ProcessCommand += (sender, e) => processed = e.line;
                // The completion handler gets the typed text and appends Status, so Tab turns get
                // into getStatus.
                edit.AutocompleteCommand = (sender, command) => command + "Status";

                edit.Text = "get";
                // OnKeyDown is protected, so it is invoked by reflection with a Tab key event.
                edit.GetType().GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(edit, new object[] { new KeyEventArgs(Keys.Tab) });
                Assert.AreEqual("getStatus", edit.Text);
                // Enter hands the whole line to ProcessCommand and clears the box, as the two
                // assertions below check.
                edit.GetType().GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(edit, new object[] { new KeyEventArgs(Keys.Enter) });

                Assert.AreEqual("getStatus", processed);
                Assert.AreEqual("", edit.Text);
            }
        }

        /// <summary>
        /// The static events and fields carry what each instance saw back to the test thread, since
        /// the first instance runs on another thread.
        /// </summary>
        class SingleApp : SingletonApplicationContext
        {
            public static SingleApp Instance;
            public static readonly ManualResetEvent Started = new ManualResetEvent(false);
            public static readonly ManualResetEvent Received = new ManualResetEvent(false);
            public static StartupArgumentsEventArgs Initial, Later;

            SingleApp()
            {
                Instance = this;
            }

            protected override void OnInitialStartup(StartupArgumentsEventArgs e)
            {
                Initial = e;
                Started.Set();
            }

            /// <summary>
            /// A later start's arguments arrive here; ExitThread ends the first instance's run so
            /// its background thread can finish.
            /// </summary>
            protected override void OnStartupArguments(StartupArgumentsEventArgs e)
            {
                Later = e;
                Received.Set();
                ExitThread();
            }
        }

        [Test]
        public void LaterStartHandsItsArgumentsToTheRunningInstance()
        {
            // A fresh GUID in the name keeps this instance apart from any other run of the tests.
            string name = "GaltaVanTests\\Singleton" + Guid.NewGuid().ToString("N");
            Thread first = new Thread(() => SingletonApplicationContext.Run(new[] { "/a" }, typeof(SingleApp), name));
            // The first instance runs on an STA background thread, as WinForms requires, and the
            // test waits up to 10 s for OnInitialStartup.
            first.SetApartmentState(ApartmentState.STA);
            first.IsBackground = true;
            first.Start();
            Assert.IsTrue(SingleApp.Started.WaitOne(10000));

            // A second Run under the same name passes its arguments to the running instance;
            // Received confirms they arrived, with NewInstance false.
            SingletonApplicationContext.Run(new[] { "file one.txt" }, typeof(SingleApp), name);

            Assert.IsTrue(SingleApp.Received.WaitOne(10000));
            CollectionAssert.AreEqual(new[] { "/a" }, SingleApp.Initial.Arguments);
            Assert.IsTrue(SingleApp.Initial.NewInstance);
            CollectionAssert.AreEqual(new[] { "file one.txt" }, SingleApp.Later.Arguments);
            Assert.IsFalse(SingleApp.Later.NewInstance);
        }
    }
}
