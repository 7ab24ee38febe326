using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>
	/// Creates a calculated table: the user picks one of the registered kinds
	/// (CalculatedTableCreatorManager), goes through its creation phases (choosing a source column
	/// or pair, or a page of its own) up to the table's settings and its destination, and Commit
	/// adds the table to the chosen results document.
	/// </summary>
	public class CreateCalculatedTableWizard : WizardForm
	{
		private readonly CalculatedTableCreatorManager.RegisteredCreator[] m_creators =
			CalculatedTableCreatorManager.Instance.RegisteredCreators;

		private readonly Panel m_creatorPage = new Panel();
		private readonly ListBox m_creatorList = new ListBox();
		private readonly Label m_creatorDescription = new Label();

		/// <summary>
		/// The phases reached so far, the current one last; empty on the first page.
		/// </summary>
		private readonly List<ICreationPhase> m_phases = new List<ICreationPhase>();

		private SourceColumnSelectorControl m_sourceSelector;
		private ICustomWizardPagePhase m_customPhase;
		private CalculatedTablePropertiesControl m_propertiesControl;
		private TableDestinationControl m_destinationControl;
		private ResultsDocument m_defaultResultsDocument;

		public CreateCalculatedTableWizard()
		{
			Text = "Create calculated table";
			AllowCancel = true;

			m_creatorList.Dock = DockStyle.Fill;
			m_creatorDescription.Dock = DockStyle.Bottom;
			m_creatorDescription.Height = 48;
			foreach (CalculatedTableCreatorManager.RegisteredCreator creator in m_creators)
				m_creatorList.Items.Add(creator.Name);
			m_creatorList.SelectedIndexChanged += delegate
			{
				int index = m_creatorList.SelectedIndex;
				m_creatorDescription.Text = index < 0 ? "" : m_creators[index].Description;
				UpdateWizardButtons();
			};
			m_creatorList.DoubleClick += delegate { if (NextEnabled) Next(); };
			m_creatorPage.Controls.Add(m_creatorList);
			m_creatorPage.Controls.Add(m_creatorDescription);

			// The pages' editors start and stop their previews as they come into view.
			GaltaVan.UI.DisplayStateTracker.TrackForm(this);
			Start();
		}

		/// <summary>
		/// The results document that the table goes to unless the user chooses another.
		/// </summary>
		public ResultsDocument DefaultResultsDocument
		{
			get { return m_defaultResultsDocument; }
			set { m_defaultResultsDocument = value; }
		}

		private ICreationPhase CurrentPhase
		{
			get { return m_phases.Count == 0 ? null : m_phases[m_phases.Count - 1]; }
		}

		public override void Start()
		{
			m_phases.Clear();
			ShowPage(m_creatorPage, false);
		}

		public override bool IsFirstPage
		{
			get { return m_phases.Count == 0; }
		}

		public override bool IsLastPage
		{
			get { return CurrentPhase is PropertiesAdjustPhase; }
		}

		public override bool PreviousEnabled
		{
			get { return m_phases.Count > 0; }
		}

		public override bool NextEnabled
		{
			get
			{
				ICreationPhase phase = CurrentPhase;
				if (phase == null)
					return m_creatorList.SelectedIndex >= 0;
				if (phase is ITableColumnSourcePhase || phase is ITableColumnPairSourcePhase)
					return m_sourceSelector.ValidInput.Value;
				if (phase is ICustomWizardPagePhase)
					return m_customPhase.Interface.Valid.Value;
				return false;
			}
		}

		public override bool FinishEnabled
		{
			get { return CurrentPhase is PropertiesAdjustPhase; }
		}

		public override void Next()
		{
			ICreationPhase phase = CurrentPhase;
			ICreationPhase next;
			if (phase == null)
			{
				next = m_creators[m_creatorList.SelectedIndex].CreationInitializer();
			}
			else if (phase is ITableColumnSourcePhase)
			{
				SourceColumnSelector.SourceColumn source = m_sourceSelector.ChosenSource;
				next = ((ITableColumnSourcePhase)phase).Process(new TableSource(source.RefTable, source.KeyDataColumn));
			}
			else if (phase is ITableColumnPairSourcePhase)
			{
				SourceColumnSelector.SourceColumn source = m_sourceSelector.ChosenSource;
				next = ((ITableColumnPairSourcePhase)phase).Process(new TableSourcePair(source.RefTable,
					source.KeyCoordColumn, source.KeyDataColumn, source.SubtractBaseline));
			}
			else
			{
				m_customPhase.Interface.ApplyProperties();
				next = m_customPhase.Complete();
			}
			m_phases.Add(next);
			ShowPhase(next);
		}

		public override void Previous()
		{
			m_phases.RemoveAt(m_phases.Count - 1);
			if (m_phases.Count == 0)
				ShowPage(m_creatorPage, false);
			else
				ShowPhase(CurrentPhase);
		}

		/// <summary>
		/// Applies the table's settings; the dialog closes with OK only when they are valid.
		/// </summary>
		public override void Finish()
		{
			ValidationErrors errors = m_propertiesControl.ValidateProperties();
			if (errors != null)
			{
				TableCalcValidationErrorsPrompt.PromptErrors(this, errors);
				return;
			}
			m_propertiesControl.ApplyProperties();
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Adds the created table to the chosen results document (a new one when the user chose
		/// so) and returns that document.
		/// </summary>
		public ResultsDocument Commit()
		{
			CreatedTable created = ((PropertiesAdjustPhase)CurrentPhase).CreatedTable;
			return m_destinationControl.Commit(created.Table);
		}

		private void ShowPhase(ICreationPhase phase)
		{
			if (phase is ITableColumnSourcePhase)
			{
				ShowSourceSelector(SourceColumnSelector.CreateSingleSourceSelectorControl(null, null, null));
			}
			else if (phase is ITableColumnPairSourcePhase)
			{
				ShowSourceSelector(SourceColumnSelector.CreateSourcePairSelectorControl(null, null, null, null, null));
			}
			else if (phase is ICustomWizardPagePhase)
			{
				m_customPhase = (ICustomWizardPagePhase)phase;
				m_customPhase.Interface.Valid.ValueChanged += PageStateChanged;
				ShowPage(m_customPhase.Page, false);
			}
			else
			{
				ShowPropertiesPage(((PropertiesAdjustPhase)phase).CreatedTable);
			}
			UpdateWizardButtons();
		}

		private void ShowSourceSelector(SourceColumnSelectorControl selector)
		{
			m_sourceSelector = selector;
			m_sourceSelector.ValidInput.ValueChanged += PageStateChanged;
			ShowPage(m_sourceSelector.Control, true);
		}

		/// <summary>
		/// The table's settings above, its destination and name below.
		/// </summary>
		private void ShowPropertiesPage(CreatedTable created)
		{
			m_propertiesControl = new CalculatedTablePropertiesControl(created.Table, null, created.PropertyEditMask, false);
			m_destinationControl = new TableDestinationControl();
			m_destinationControl.DefaultResultsDocument = m_defaultResultsDocument;
			m_destinationControl.SuggestedTableName = m_creators[m_creatorList.SelectedIndex].Name;

			Panel page = new Panel();
			m_destinationControl.Dock = DockStyle.Bottom;
			m_propertiesControl.Dock = DockStyle.Fill;
			page.Controls.Add(m_propertiesControl);
			page.Controls.Add(m_destinationControl);
			ShowPage(page, true);
		}

		private void PageStateChanged(object sender, EventArgs<bool> e)
		{
			UpdateWizardButtons();
		}
	}
}
