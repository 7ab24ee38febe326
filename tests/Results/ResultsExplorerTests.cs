/*
 * Checks the side bar that keeps one tool-bar button per open document window. Shower is a minimal
 * form shower that records each form and raises DocumentFormShown. FormsExplorer is the smallest
 * ControlToolBarExplorerBase, used to call UpdateToolBar directly. The remaining tests drive the
 * real ResultsExplorer with ResultsForms read back from empty .rslt files saved to the temp
 * folder. They check that buttons leave as forms are disposed, and that a file-signed notification
 * closes only the window whose document has that file id.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	public class ResultsExplorerTests
	{
		/// <summary>
		/// Raising DocumentFormShown here is how an explorer built over this shower learns of each
		/// new window in ClosedResultsFormsLeaveTheSideBar.
		/// </summary>
		class Shower : IDocumentFormShower
		{
			readonly List<Form> shown = new List<Form>();
			public event DocumentFormShownEventHandler DocumentFormShown;
			public void ShowDocumentForm(Form documentForm)
			{
				shown.Add(documentForm);
				DocumentFormShown(this, new DocumentFormShownEventArgs(documentForm));
			}
			public Form[] GetShownDocumentForms() { return shown.ToArray(); }
		}

		/// <summary>
		/// Each Form is its own entry and its own document form, with no mini viewer or image;
		/// button text is the form's Text, and Update exposes the protected UpdateToolBar.
		/// </summary>
		class FormsExplorer : ControlToolBarExplorerBase<Form>
		{
			public FormsExplorer(ControlToolBar toolBar, IDocumentFormShower shower) : base(toolBar, shower) {}
			protected override bool HasMiniViewer(Form entry) { return false; }
			protected override Control CreateMiniViewer(Form entry) { return null; }
			protected override Form CreateDocumentForm(Form entry) { return entry; }
			protected override string GetEntryText(Form entry) { return entry.Text; }
			protected override Image GetSmallImage(Form entry) { return null; }
			public void Update(Form[] entries) { UpdateToolBar(entries); }
		}

		// The side bar given the same list again, as the results side bar does when a closed window
		// is no longer in its list.
		[Test]
		public void TheSameListGivenAgainIsKept()
		{
			ControlToolBar toolBar = new ControlToolBar();
			FormsExplorer explorer = new FormsExplorer(toolBar, new Shower());
			using (Form first = new Form())
			using (Form second = new Form())
			{
				Form[] entries = { first, second };
				explorer.Update(entries);
				// The same array is passed twice; the asserts check that it keeps its order and
				// that the bar holds two buttons, not four.
				explorer.Update(entries);
				CollectionAssert.AreEqual(new[] { first, second }, entries);
				Assert.AreEqual(2, toolBar.Buttons.Length);
			}
			explorer.Dispose();
			toolBar.Dispose();
		}

		// Two results windows open, as the client's side bar lists them, then closed one by one
		// (as the client does on exit).
		[Test]
		public void ClosedResultsFormsLeaveTheSideBar()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".rslt");
			// An empty DataSet is enough; saving it gives the reader a real file, and both forms
			// below read that same path.
			new ResultsDocument(new DataSet()).SaveAs(new DiskFile(path), new LabAssistantResultsFileWriter());
			Shower shower = new Shower();
			ControlToolBar toolBar = new ControlToolBar();
			ResultsExplorer explorer = new ResultsExplorer(toolBar, shower);
			try
			{
				ResultsForm first = new ResultsForm((ResultsDocument)new LabAssistantResultsFileReader().ReadDocument(new DiskFile(path)));
				ResultsForm second = new ResultsForm((ResultsDocument)new LabAssistantResultsFileReader().ReadDocument(new DiskFile(path)));
				shower.ShowDocumentForm(first);
				shower.ShowDocumentForm(second);
				Assert.AreEqual(2, toolBar.Buttons.Length);

				// Disposing a form is enough to take its button away: the count goes 2, 1, 0 as
				// second and then first are disposed.
				second.Dispose();
				Assert.AreEqual(1, toolBar.Buttons.Length);
				first.Dispose();
				Assert.AreEqual(0, toolBar.Buttons.Length);
			}
			finally
			{
				explorer.Dispose();
				toolBar.Dispose();
				File.Delete(path);
			}
		}

		// Two windows wait for their files' signatures and one of the files is signed: only its
		// window closes.
		[Test]
		public void ASignedFileClosesOnlyItsOwnWaitingWindow()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			string firstPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".rslt");
			string secondPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".rslt");
			new ResultsDocument(new DataSet()).SaveAs(new DiskFile(firstPath), new LabAssistantResultsFileWriter());
			new ResultsDocument(new DataSet()).SaveAs(new DiskFile(secondPath), new LabAssistantResultsFileWriter());
			// Mandatory puts each form in the waiting-for-signature state this test relies on;
			// each form reads its own file, so the two file ids differ.
			ResultsForm first = new ResultsForm((ResultsDocument)new LabAssistantResultsFileReader().ReadDocument(new DiskFile(firstPath)), RequestedSignature.Mandatory);
			ResultsForm second = new ResultsForm((ResultsDocument)new LabAssistantResultsFileReader().ReadDocument(new DiskFile(secondPath)), RequestedSignature.Mandatory);
			try
			{
				// FileSigned is a private static field of ResultsTracker holding the delegate;
				// calling it directly raises the notification without a server, here for the first
				// document's file id.
				ResultsEventHandler fileSigned = (ResultsEventHandler)typeof(ResultsTracker).GetField("FileSigned", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
				fileSigned(null, new ResultsEventArgs(null, ((ResultsDocument)first.Document).FileId));
				Assert.IsTrue(first.IsDisposed);
				Assert.IsFalse(second.IsDisposed);
			}
			finally
			{
				first.Dispose();
				second.Dispose();
				File.Delete(firstPath);
				File.Delete(secondPath);
			}
		}
	}
}
