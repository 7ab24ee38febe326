/*
 * Drives experiments through their life cycle and run sequences against the loaded add-on. The
 * state moves from Initialising to Running to Ended, and comment actions queued in the
 * "experiment" sequence run in order at start. A sequence that fails its check throws before any
 * step runs, and the titration and ampoule wizards move between pages. Every test gets its
 * controller from the factory after InitAddOn, so the one-time setup must run first. Comment
 * builds an AddComment action aimed at the experiment, and Comments reads back the texts those
 * actions wrote.
 */
using System;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration;
using GaltaVan.LabAssistant.Experiments.RunSequences;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// Experiments as the server makes them: a controller created by the controller factory, its
	/// experiment started and ended, and the experiment's run sequence, with the add-on that the
	/// server and the client load first (no security, as a server without a security server).
	/// </summary>
	public class ExperimentTests
	{
		/// <summary>
		/// Runs once for the fixture, before any controller is created.
		/// </summary>
		[OneTimeSetUp]
		public void InitAddOn()
		{
			UserManagerProxy.InitCurrent(null);
			LabAssistantCommonAddOn.Initialize();
		}

		private static ExperimentController NewExperiment()
		{
			// Every controller here is made with false, false for the last two arguments, except
			// the ampoule wizard, which passes true as the last.
			return ExperimentControllerFactory.CreateController(typeof(GenericExperimentController), null, null, false, false);
		}

		private static string[] Comments(Experiment experiment)
		{
			// A null comment vector is treated as no comments, so callers always get an array,
			// possibly empty.
			VectorValue comments = experiment.getComments();
			if (comments == null)
				return new string[0];
			string[] texts = new string[comments.Count];
			for (int i = 0; i < texts.Length; i++)
				texts[i] = ((DataSet)comments[i]).getString("text");
			return texts;
		}

		private static IAction Comment(Experiment experiment, string text)
		{
			AddCommentActionSettings settings = new AddCommentActionSettings();
			settings.Text = text;
			// The operand ties the action to this experiment, and the settings carry the text; the
			// failure tests pass null or empty text here.
			return RunSequenceManager.CreateAction(ExperimentActionIds.AddComment,
				new IRunSequenceOperand[] { new ExperimentSequenceOperand(experiment) }, settings);
		}

		[Test]
		public void ExperimentRunsFromStartToEnd()
		{
			ExperimentController controller = NewExperiment();
			Experiment experiment = controller.Experiment;
			// A newly created controller's experiment starts in Initialising.
			Assert.AreEqual(ExperimentState.Initialising, experiment.ExperimentState);

			experiment.StartExperiment();
			Assert.AreEqual(ExperimentState.Running, experiment.ExperimentState);
			experiment.AddComment("sample added");

			experiment.EndExperiment(false);
			Assert.AreEqual(ExperimentState.Ended, experiment.ExperimentState);
			CollectionAssert.AreEqual(new[] { "sample added" }, Comments(experiment));
		}

		[Test]
		public void RunSequenceStepsRunInOrderWhenTheExperimentStarts()
		{
			ExperimentController controller = NewExperiment();
			Experiment experiment = controller.Experiment;
			// StartExperiment runs these steps before it returns, since the comments are asserted
			// right after it.
			RunSequence sequence = experiment.RunSequenceSet.GetSequence("experiment");
			sequence.Entries.Add(new ActionsEntry(Comment(experiment, "first")));
			sequence.Entries.Add(new ActionsEntry(Comment(experiment, "second")));

			experiment.StartExperiment();

			CollectionAssert.AreEqual(new[] { "first", "second" }, Comments(experiment));
			experiment.EndExperiment(true);
		}

		[Test]
		public void AStepMovedSeveralPlacesLaterLeavesTheOthersInOrder()
		{
			Experiment experiment = NewExperiment().Experiment;
			SequenceEntryCollection entries = experiment.RunSequenceSet.GetSequence("experiment").Entries;
			SequenceEntry[] steps = new SequenceEntry[4];
			for (int i = 0; i < steps.Length; i++)
				entries.Add(steps[i] = new ActionsEntry(Comment(experiment, "step " + i)));

			// With four steps, the one at the front ends up last, and the three it passes each
			// move up one place.
			entries.Move(0, 1, 3);

			CollectionAssert.AreEqual(new[] { steps[1], steps[2], steps[3], steps[0] }, entries);
		}

		[Test]
		public void AStepThatFailsItsCheckStopsTheSequenceBeforeAnyStepRuns()
		{
			// The sequences are checked as a whole when the experiment starts: a comment with no
			// text fails, and no step runs, not even the valid one before it.
			ExperimentController controller = NewExperiment();
			Experiment experiment = controller.Experiment;
			RunSequence sequence = experiment.RunSequenceSet.GetSequence("experiment");
			sequence.Entries.Add(new ActionsEntry(Comment(experiment, "before the failure")));
			sequence.Entries.Add(new ActionsEntry(Comment(experiment, null)));

			Assert.Throws<RunSequenceException>(() => experiment.StartExperiment());

			CollectionAssert.IsEmpty(Comments(experiment));
			experiment.EndExperiment(true);
		}

		[Test]
		public void AStepLeftIncompleteKeepsTheExperimentFromBeingTransferred()
		{
			ExperimentController controller = NewExperiment();
			Experiment experiment = controller.Experiment;
			// An empty text counts as an incomplete step, like the null text in the test above.
			experiment.RunSequenceSet.GetSequence("experiment").Entries.Add(new ActionsEntry(Comment(experiment, "")));
			bool transferStarted = false;
			// The flag records whether the transfer got as far as raising TransferStarted.
			controller.TransferStarted.Add(delegate { transferStarted = true; });

			((GenericExperimentController)controller).StartAsTransferred();

			// The incomplete step stops the transfer before it begins: no event, no transferred
			// flag, and the experiment stays in Initialising.
			Assert.IsFalse(transferStarted);
			Assert.IsFalse(controller.IsTransferred);
			Assert.AreEqual(ExperimentState.Initialising, experiment.ExperimentState);
		}

		[Test]
		public void AWizardStaysOnAPageLeftEmpty()
		{
			TitrationWizard wizard = (TitrationWizard)ExperimentControllerFactory.CreateController(
				typeof(TitrationWizard), null, null, false, false);
			// The wizard opens on the welcome page.
			Assert.AreEqual(TitrationWizard.PAGE_WELCOME, wizard.CurrentPage);

			wizard.Next();
			Assert.AreEqual(TitrationWizard.PAGE_CHOOSE_CALORIMETER, wizard.CurrentPage);
			// Next is disabled on the calorimeter page while nothing is chosen, and the further
			// Next below leaves the page unchanged.
			Assert.IsFalse(wizard.NextEnabled);

			wizard.Next();
			Assert.AreEqual(TitrationWizard.PAGE_CHOOSE_CALORIMETER, wizard.CurrentPage);
		}

		[Test]
		public void TheAmpouleWizardAsksForTheMainDurationAfterTheInitialBaseline()
		{
			// Only this wizard is created with true as the last argument.
			AmpouleWizard wizard = (AmpouleWizard)ExperimentControllerFactory.CreateController(
				typeof(AmpouleWizard), null, null, false, true);
			// Steps forward at most ten times until the initial baseline page is reached; the
			// bound stops the loop if that page never comes, and the assertion below then fails.
			for (int i = 0; i < 10 && wizard.CurrentPage != AmpouleWizard.PAGE_INITIAL_BASELINE_SELECT_MULTI; i++)
				wizard.Next();

			// One Next from the initial baseline page must lead straight to the main duration
			// page.
			wizard.Next();
			Assert.AreEqual(AmpouleWizard.PAGE_MAIN_DURATION_SELECT, wizard.CurrentPage);
		}
	}
}
