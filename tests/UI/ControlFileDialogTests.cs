/*
 * Runs the advanced file dialogs modally and answers them from an Application.Idle handler,
 * because ShowDialog blocks until the dialog closes. Each test makes a fresh folder under the temp
 * path, points the dialog at it and deletes the folder in finally. ShowAndType reaches the shown
 * dialog through a template form placed inside it, types a name into its file edit and presses the
 * accept button.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
    /// <summary>The advanced file dialog takes a typed name in its folder (run under Xvfb).</summary>
    [TestFixture]
    public class ControlFileDialogTests
    {
        private static string TempFolder()
        {
            // A GUID in the name keeps the folders of repeated runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "uic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Types the name into the shown dialog's file edit and presses OK, twice if asked.</summary>
        private static DialogResult ShowAndType(AdvancedFileDialog dialog, string name, int presses)
        {
            // The template form is embedded in the dialog, and its parent's form is the dialog
            // itself; this is how the idle handler finds it.
            Form template = new Form();
            template.ClientSize = new System.Drawing.Size(200, 20);
            dialog.SetTemplateForm(template);
            EventHandler idle = null;
            idle = delegate
            {
                Form form = template.Parent == null ? null : template.Parent.FindForm();
                // Idle can fire before the dialog is visible, so the handler returns and waits
                // until the form is shown.
                if (form == null || !form.Visible)
                    return;
                // Unsubscribing first makes the handler act only once, even though typing and
                // clicking raise more idle events.
                Application.Idle -= idle;
                FindFileEdit(form).Text = name;
                // Pressing stops as soon as the dialog has a result, so with presses 2 the second
                // click happens only when the first was refused.
                for (int i = 0; i < presses && form.DialogResult == DialogResult.None; i++)
                    ((Button)form.AcceptButton).PerformClick();
                // Without a result the modal loop would never end, so the dialog is cancelled.
                if (form.DialogResult == DialogResult.None)
                    form.DialogResult = DialogResult.Cancel;
            };
            Application.Idle += idle;
            try
            {
                return dialog.ShowDialog(null);
            }
            finally
            {
                // Removes the handler even when the dialog closed before it ran, so it cannot fire
                // into a later test.
                Application.Idle -= idle;
            }
        }

        /// <summary>
        /// Returns the first TextBox inside a TableLayoutPanel that is a direct child of the
        /// parent, or null if there is none.
        /// </summary>
        private static TextBox FindFileEdit(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is TableLayoutPanel)
                    foreach (Control inner in c.Controls)
                        if (inner is TextBox)
                            return (TextBox)inner;
            }
            return null;
        }

        [Test]
        public void SaveDialogAddsFilterExtensionAndFileOkMayRefuse()
        {
            string dir = TempFolder();
            try
            {
                using (AdvancedSaveFileDialog dialog = new AdvancedSaveFileDialog())
                {
                    dialog.Filter = "Data files|*.dat|All files|*.*";
                    dialog.FilterIndex = 1;
                    dialog.InitialDir = dir;
                    int offers = 0;
                    // FileOk refuses only the first offer, because ++offers == 1 is true just
                    // once. The first OK press is rejected and the second is accepted.
                    dialog.FileOk += delegate(object s, CancelEventArgs e) { e.Cancel = ++offers == 1; };

                    Assert.AreEqual(DialogResult.OK, ShowAndType(dialog, "results", 2));
                    Assert.AreEqual(2, offers);
                    // The typed name has no extension, and the dialog adds .dat from the filter at
                    // FilterIndex 1.
                    Assert.AreEqual(Path.Combine(dir, "results.dat"), dialog.FileName);
                    Assert.AreEqual(dir, dialog.SelectedFolderPath);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Test]
        public void OpenDialogTakesExistingFileOfItsFolder()
        {
            string dir = TempFolder();
            try
            {
                // The file must exist for the open dialog to take it.
                File.WriteAllText(Path.Combine(dir, "a.dat"), "x");
                using (AdvancedOpenFileDialog dialog = new AdvancedOpenFileDialog())
                {
                    dialog.Filter = "Data files|*.dat";
                    dialog.InitialDir = dir;
                    Assert.AreEqual(DialogResult.OK, ShowAndType(dialog, "a.dat", 1));
                    CollectionAssert.AreEqual(new[] { Path.Combine(dir, "a.dat") }, dialog.FileNames);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
