/*
 * Builds the Windows Forms controls for a list of chemical reactions and keeps them in step with
 * DataSet values. Each reaction row has an editor, k, deltaH and, for variable-count reactions, n,
 * plus optional lock checkboxes; there are also per-molecule visibility checkboxes and
 * initial-concentration rows. Until start() is called, the setters only store data; afterwards
 * start() parses the stored reaction strings, fills missing per-reaction and per-molecule values,
 * and builds every panel. Each rebuild looks up existing controls in a hashtable keyed by owner
 * and component type, reuses them, creates the missing ones and disposes those no longer wanted.
 * Typing in a reaction editor reparses it and rebuilds, clearing one removes that reaction, and
 * value changes in bound controls are forwarded to onReactionDataChanged subscribers.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Util.Parser;

namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
	public class ReactionUIHelper
	{
		/// <summary>
		/// Both constructors call this last; the panel builders attach these delegate fields to
		/// every control they create, so the fields must be set before start().
		/// </summary>
		private void init ()
		{
			showConcentration_checkedChangedHandler = new EventHandler (showConcentration_checkStateChanged);
			reactionEdit_lostFocusHandler = new EventHandler (reactionEdit_lostFocus);
			reactionEdit_textChangedHandler = new EventHandler (reactionEdit_textChanged);
			reaction_changedHandler = new EventHandler (reaction_changed);
		}

		/// <summary>
		/// With lock positions, hasLockPositions is set, so updateReactions also creates and places
		/// a locked checkbox for k, deltaH and n at the given x positions.
		/// </summary>
		public ReactionUIHelper (Control showMoleculesParent, int showMoleculesTop,
					 int[] showMoleculesColumns,
					 ConcentrationData[] concentrationDatas,
					 Control reactionsParent, int reactionTop,
					 int reactionEditPos, Size reactionEditSize, Size parameterEditSize,
					 int kLabelPos, int kEditPos, int kLockedPos,
					 int deltaHLabelPos, int deltaHEditPos, int deltaHLockedPos,
					 int nLabelPos, int nEditPos, int nLockedPos)
		{
			this.showMoleculesParent = showMoleculesParent;
			this.showMoleculesTop = showMoleculesTop;
			this.showMoleculesColumns = showMoleculesColumns;
			this.concentrationDatas = concentrationDatas;
			this.reactionsParent = reactionsParent;
			this.reactionTop = reactionTop;
			this.reactionEditPos = reactionEditPos;
			this.reactionEditSize = reactionEditSize;
			this.parameterEditSize = parameterEditSize;
			this.kLabelPos = kLabelPos;
			this.kEditPos = kEditPos;
			this.kLockedPos = kLockedPos;
			this.deltaHLabelPos = deltaHLabelPos;
			this.deltaHEditPos = deltaHEditPos;
			this.deltaHLockedPos = deltaHLockedPos;
			this.nLabelPos = nLabelPos;
			this.nEditPos = nEditPos;
			this.nLockedPos = nLockedPos;

			this.hasLockPositions = true;

			init ();
		}

		/// <summary>
		/// Without lock positions no locked checkboxes are created for reaction parameters, and the
		/// k, deltaH and n locked x positions stay zero.
		/// </summary>
		public ReactionUIHelper (Control showMoleculesParent, int showMoleculesTop,
					 int[] showMoleculesColumns,
					 ConcentrationData[] concentrationDatas,
					 Control reactionsParent, int reactionTop,
					 int reactionEditPos, Size reactionEditSize, Size parameterEditSize,
					 int kLabelPos, int kEditPos,
					 int deltaHLabelPos, int deltaHEditPos,
					 int nLabelPos, int nEditPos)
		{
			this.showMoleculesParent = showMoleculesParent;
			this.showMoleculesTop = showMoleculesTop;
			this.showMoleculesColumns = showMoleculesColumns;
			this.concentrationDatas = concentrationDatas;
			this.reactionsParent = reactionsParent;
			this.reactionTop = reactionTop;
			this.reactionEditPos = reactionEditPos;
			this.reactionEditSize = reactionEditSize;
			this.parameterEditSize = parameterEditSize;
			this.kLabelPos = kLabelPos;
			this.kEditPos = kEditPos;
			this.deltaHLabelPos = deltaHLabelPos;
			this.deltaHEditPos = deltaHEditPos;
			this.nLabelPos = nLabelPos;
			this.nEditPos = nEditPos;

			this.hasLockPositions = false;

			init ();
		}

		/// <summary>
		/// Shared by BuildReactions, mergeModels and text edits; a failed parse is stored as a null
		/// reaction, which gets only an editor in its row.
		/// </summary>
		TextReactionParser parser = new TextReactionParser ();

		string defaultFormatStr = "0.000##p";
		string defaultParameterFormatStr = "#######e";
		Font defaultRTFLabelFont = new Font ("Arial", 10);

		#region Contents Datas
		/// <summary>
		/// Ids only ever increase from here, starting at 0, so a key built from an old id never
		/// matches once new ids have been made.
		/// </summary>
		int lastReactionId = -1;
		/// <summary>
		/// Picks which entry of contentsDatas the panels bind to; -1 until data is set.
		/// </summary>
		int contentsIndex = -1;

		/// <summary>
		/// Returns, in key enumeration order, the "molecules" child of each tagged entry, creating
		/// an empty one where it is missing, so later code can read and write per-molecule values
		/// directly. The i-th result feeds the i-th checkbox column and the i-th concentration
		/// panel. On a DataSetException the error is reported and an empty array is returned.
		/// </summary>
		private DataSet [] extractContentsDataSets (DataSet contentsData)
		{
			try {
				DataSet [] extractedContentsDatas = new DataSet [contentsData.Count];
				KeyEnumerator ke = contentsData.enumerateKeys ();
				int j = 0;
				while (ke.hasMoreKeys ()) {
					string tag = ke.nextKey ();
					DataSet c3dData = contentsData.getDataSet (tag);
					if (!c3dData.exists ("molecules"))
						c3dData = c3dData.addDataSet (null, "molecules");
					else
						c3dData = c3dData.getDataSet ("molecules");
					extractedContentsDatas [j] = c3dData;
					++ j;
				}
				return extractedContentsDatas;
			} catch (DataSetException ex) {
				Unexpected.exception (ex);
			}
			return new DataSet [0];
		}

		private DataSet[] extractContentsDataSets ()
		{
			return extractContentsDataSets (contentsDatas [contentsIndex]);
		}

		private void extractMolecules (CountedMolecule [] molecules,
					       ArrayList extractedMolecules)
		{
			// Contains uses Equals, so a molecule on both sides or in several reactions is kept
			// once, at its first position.
			for (int i = 0; i < molecules.Length; ++ i)
				if (!extractedMolecules.Contains (molecules [i].molecule))
					extractedMolecules.Add (molecules [i].molecule);
		}

		/// <summary>
		/// Distinct molecules of all parsed reactions, left side before right; null reactions are
		/// skipped. Example: A + B = AB and AB = C give A, B, AB, C.
		/// </summary>
		public Molecule [] extractMolecules ()
		{
			ArrayList extractedMolecules = new ArrayList ();
			for (int i = 0; i < reactions.Length; ++ i) {
				MolecularReaction r = reactions [i];
				if (r == null)
					continue;
				extractMolecules (reactions [i].left, extractedMolecules);
				extractMolecules (reactions [i].right, extractedMolecules);
			}
			Molecule [] molecules = new Molecule [extractedMolecules.Count];
			extractedMolecules.CopyTo (molecules);
			return molecules;
		}

		public bool isShown (DataSet moleculesData, Molecule molecule)
		{
			// Per-molecule values sit flat in a molecules set under a prefix ("show",
			// "concentration", "locked") joined to the molecule text; a missing key or a read
			// error counts as not shown.
			string showKey = "show" + ReactionText.createMoleculeText (molecule, false);
			try {
				if (moleculesData.exists (showKey))
					return moleculesData.getBoolean (showKey).booleanValue ();
			} catch (DataSetException ex) {
				Unexpected.exception (ex);
			}
			return false;
		}

		public FloatValue getMoleculeConcentrationValue (DataSet moleculesData, Molecule molecule)
		{
			// Returns null when no concentration is stored or when it cannot be read as a
			// FloatValue.
			string concentrationKey = "concentration" + ReactionText.createMoleculeText (molecule, false);
			try {
				if (moleculesData.exists (concentrationKey))
					return (FloatValue) moleculesData.getValue (concentrationKey);
			} catch (InvalidCastException ex) {
				Unexpected.exception (ex);
			} catch (DataSetException ex) {
				Unexpected.exception (ex);
			}
			return null;
		}

		private DataSet[] contentsDatas;

		#endregion

		#region Trimming of data
		/// <summary>
		/// Drops the parameter when its float reads null and the lock flag when it is false;
		/// forceRemove drops whichever is present.
		/// </summary>
		private void removeParameter (DataSet data, string key,
					      string lockKey, bool forceRemove)
		{
			if (data.exists (key)) {
				CDouble val = data.getFloat (key);
				if (val == null || forceRemove)
					data.removeValue (key);
			}
			if (data.exists (lockKey)) {
				CBoolean lockVal = data.getBoolean (lockKey);
				if (lockVal.booleanValue () == false
				    || forceRemove)
					data.removeValue (lockKey);
			}
		}

		/// <summary>
		/// Builds a new DataSet with the same tags as the chosen contents entry, each holding a
		/// fresh molecules set limited to molecules of the current reactions. Every such molecule
		/// gets its show flag; shown ones also get concentration and locked flag. With
		/// removeSettings the copied concentration is made undefined while the source keeps its
		/// value.
		/// </summary>
		public DataSet getTrimmedContentsData (int contentsIndex, bool removeSettings)
		{
			DataSet cd = contentsDatas [contentsIndex];
			DataSet newCd = new DataSet ();
			try {
				/* Extract the molecule lists */
				DataSet [] newMoleculesDataSets = new DataSet [cd.Count];
				// A slot stays null for a tag without a molecules child; that tag still gets an
				// empty molecules set in the copy.
				DataSet [] moleculesDataSets = new DataSet [cd.Count];
				KeyEnumerator ke = cd.enumerateKeys ();
				int j = 0;
				while (ke.hasMoreKeys ()) {
					string tag = ke.nextKey ();
					DataSet cds = cd.getDataSet (tag);
					if (cds.exists ("molecules"))
						moleculesDataSets [j] = cds.getDataSet ("molecules");
					newMoleculesDataSets [j] = (newCd.addDataSet (null, tag)).addDataSet (null, "molecules");
					++ j;
				}

				/* Copy settings for all molecules wanted */
				Molecule [] moleculesArray = extractMolecules ();
				foreach (Molecule m in moleculesArray) {
					string moleculeText = ReactionText.createMoleculeText (m, false);
					for (int i = 0; i < moleculesDataSets.Length; ++ i) {
						DataSet dmd = moleculesDataSets [i];
						if (dmd == null)
							continue;
						DataSet nmd = newMoleculesDataSets [i];

						string showKey = "show" + moleculeText;
						// Relies on updateReactionsDataSet having added a show value for every
						// molecule of the reactions in each molecules set.
						BooleanValue showValue = (BooleanValue)dmd.getValue (showKey);
						nmd.addValue ((BooleanValue)showValue.Clone (), showKey);
						

						if (showValue.Get().booleanValue()) {
							string concentrationKey = "concentration" + moleculeText;
							FloatValue concentration = (FloatValue)dmd.getValue (concentrationKey);
							// Cloned before it is stored, so clearing it under removeSettings
							// changes only the copy.
							concentration = (FloatValue)concentration.Clone ();
							nmd.addValue (concentration, concentrationKey);
							if (removeSettings)
								concentration.Set (DoubleEx.Undefined);

							string lockedKey = "locked" + moleculeText;
							// showValue is reused here to carry the locked flag.
							showValue = (BooleanValue)dmd.getValue (lockedKey);
							nmd.addValue ((BooleanValue)showValue.Clone (), lockedKey);
						}
					}
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception (e);
			}
			return newCd;
		}

		public DataSet getTrimmedContentsData (bool removeSettings)
		{
			return getTrimmedContentsData (contentsIndex, removeSettings);
		}

		/// <summary>
		/// Produces a set with "reactions" (one entry per parsed reaction) and "contents" (the
		/// trimmed contents). Each entry gets the reaction text and the lock flags; unless
		/// removeSettings, it also gets defined deltaH and k values, and n for variable-count
		/// reactions. Null reactions are skipped, so the vector can be shorter than reactions.
		/// </summary>
		public DataSet getTrimmedAnalysisData (bool removeSettings)
		{
			DataSet alsData = new DataSet ();
			try {
				/* Trim reaction data */
				VectorValue trimmedReactionsData = new VectorValue ();
				for (int i = 0; i < reactions.Length; ++ i) {
					MolecularReaction r = reactions [i];
					if (r == null)
						continue;
					// reactionsData is index-aligned with reactions; updateReactionsDataSet adds
					// an entry for each reaction index.
					DataSet rd = (DataSet) reactionsData [i];
					DataSet newRd = new DataSet ();
					trimmedReactionsData.Add (newRd);
					newRd.setString ("reaction", ReactionText.createReactionText (r, false));
					if (!removeSettings) {
						FloatValue v = (FloatValue)rd.getValue ("deltaH");
						if (v.Get().Valid)
							newRd.addValue ( (FloatValue)v.Clone (), "deltaH");
						v = (FloatValue)rd.getValue ("k");
						if (v.Get().Valid)
							newRd.addValue ( (FloatValue)v.Clone (), "k");
						if (HasVariableMoleculeCount (r)) {
							// n is read with a null check, so a reaction without an n value is
							// passed over without an error.
							v = (FloatValue)rd.getValueWeak ("n");
							if (v != null) {
								if (v.Get().Valid)
									newRd.addValue ( (FloatValue)v.Clone (), "n");
							}
						}
					}
					BooleanValue bv = (BooleanValue)rd.getValue ("lockedDeltaH");
					newRd.addValue ( (BooleanValue)bv.Clone (), "lockedDeltaH");
					bv = (BooleanValue)rd.getValue ("lockedK");
					newRd.addValue ( (BooleanValue)bv.Clone (), "lockedK");
					if (HasVariableMoleculeCount (r)) {
						bv = (BooleanValue)rd.getValue ("lockedN");
						newRd.addValue ( (BooleanValue)bv.Clone (), "lockedN");
					}
				}

				/* Extract contents */
				DataSet newCd = getTrimmedContentsData (removeSettings);

				alsData.addValue (trimmedReactionsData, "reactions");
				alsData.addValue (newCd, "contents");
			}
			catch (DataSetException ex) {
				Unexpected.exception (ex);
			}
			return alsData;
		}
		#endregion

		#region UI for selecting molecules to receive
		/// <summary>
		/// When false only molecules with a single counted-atom entry get checkboxes and
		/// concentration rows; when true a second pass adds molecules with more entries.
		/// </summary>
		bool showComplexes;
		int showMoleculesTop;
		/// <summary>
		/// x position of each checkbox column; column i binds to the i-th molecules set from
		/// extractContentsDataSets.
		/// </summary>
		int [] showMoleculesColumns;
		Control showMoleculesParent;
		EventHandler showConcentration_checkedChangedHandler;
		/// <summary>
		/// Set while checkboxes are rebuilt, so check changes raised by binding values do not
		/// rebuild the concentrations once per checkbox; the rebuild runs once at the end.
		/// </summary>
		bool updatingCheckboxes = false;

		/// <summary>
		/// Hashtable key for a molecule control: molecule, column or panel index, and component
		/// type. Equals compares all three with ==, and GetHashCode sums the molecule hash with the
		/// two ints, so equal keys hash equally.
		/// </summary>
		private sealed class MoleculeUIComponentKey
		{
			internal Molecule molecule;
			internal int contentsIndex;
			internal int componentType;

			public override int GetHashCode()
			{
				return molecule.GetHashCode() + componentType + contentsIndex;
			}

			public override bool Equals (object other)
			{
				if (! (other is MoleculeUIComponentKey))
					return false;
				MoleculeUIComponentKey that = (MoleculeUIComponentKey) other;
				return (that.molecule == this.molecule
					&& that.componentType == this.componentType
					&& that.contentsIndex == this.contentsIndex);
			}

			internal MoleculeUIComponentKey (MoleculeUIComponentKey other)
			{
				this.molecule = other.molecule;
				this.componentType = other.componentType;
				this.contentsIndex = other.contentsIndex;
			}

			internal MoleculeUIComponentKey (Molecule molecule, int contentsIndex, int componentType)
			{
				this.molecule = molecule;
				this.componentType = componentType;
				this.contentsIndex = contentsIndex;
			}
		}
		/// <summary>
		/// Current molecule checkboxes and labels; each rebuild replaces this table with a new one.
		/// </summary>
		Hashtable moleculeControls = new Hashtable ();

		/// <summary>
		/// Component types for molecule controls, distinct from the concentration and reaction
		/// types.
		/// </summary>
		private const int SHOW_MOLECULE_CHECKBOX = 0;
		private const int SHOW_MOLECULE_CHECKBOX_LABEL = 1;


		/// <summary>
		/// Layout of one concentration panel: parent, top, x of label, edit and locked checkbox,
		/// and edit size. The constructor without checkboxPos leaves hasLockPosition false, so that
		/// panel gets no locked checkboxes.
		/// </summary>
		public sealed class ConcentrationData
		{
			public int top;
			public int labelPos;
			public int editPos;
			public Size editSize;
			public int checkboxPos;
			public Control parent;
			internal bool hasLockPosition;

			public ConcentrationData (Control parent, int top, int labelPos,
						  int editPos, Size editSize,
						  int checkboxPos)
			{
				this.parent = parent;
				this.top = top;
				this.labelPos = labelPos;
				this.editPos = editPos;
				this.editSize = editSize;
				this.checkboxPos = checkboxPos;
				this.hasLockPosition = true;
			}

			public ConcentrationData (Control parent, int top, int labelPos,
						  int editPos, Size editSize)
			{
				this.parent = parent;
				this.top = top;
				this.labelPos = labelPos;
				this.editPos = editPos;
				this.editSize = editSize;
				this.hasLockPosition = false;
			}
		}

		/// <summary>
		/// Panel j shows values from the j-th molecules set.
		/// </summary>
		ConcentrationData[] concentrationDatas;
		/// <summary>
		/// Current concentration controls, keyed like moleculeControls.
		/// </summary>
		Hashtable concentrationControls = new Hashtable ();

		private const int CONCENTRATION_LABEL = 13;
		private const int CONCENTRATION_EDIT = 14;
		private const int CONCENTRATION_LOCKED = 15;
		
		/// <summary>
		/// Pixel gap between rows in the concentration and reaction panels.
		/// </summary>
		private const int VERTICAL_CONTROL_SPACING = 4;

		/// <summary>
		/// True when the molecule has exactly one counted-atom entry.
		/// </summary>
		private static bool isComplex (Molecule molecule)
		{
			return molecule.countedAtoms.Length == 1;
		}
	       

		/* Adds a visibility checkbox with a label in each column for
		 * every molecule not yet added, and returns the y position
		 * below the added rows.
		 */
		private int addMoleculeCheckboxes (Control ctrl, int y,
						   int[] columns, DataSet[] dataSets,
						   CountedMolecule[] molecules,
						   bool addComplexes,
						   ArrayList addedMolecules,
						   Hashtable newMoleculeControls)
		{
			MoleculeUIComponentKey key;

			ArrayList arr = new ArrayList ();
			try {
				for (int m = 0; m < molecules.Length; ++ m) {
					Molecule molec = molecules [m].molecule;
					// A molecule already placed earlier in the same rebuild is skipped; the scan
					// compares references.
					if (addedMolecules != null) {
						int j;
						for (j = 0; j < addedMolecules.Count; ++ j)
							if (addedMolecules [j] == molec)
								break;
						if (j < addedMolecules.Count)
							continue;
					}
					// Show atom types or complex types, depending
					// on the pass.
					if ((  molec.countedAtoms.Length == 1 && ! addComplexes)
					    || (molec.countedAtoms.Length > 1 && addComplexes)) {
						// Only molecules matching the current pass are recorded, so ones skipped
						// in the first pass are still free for the second.
						if (addedMolecules != null)
							addedMolecules.Add (molec);
						int rowHeight = 0;
						for (int i = 0; i < columns.Length; ++ i) {
							key = new MoleculeUIComponentKey (
								molec,
								i,
								SHOW_MOLECULE_CHECKBOX);
							// An existing control is taken out of the old table so whatever
							// remains there can be disposed afterwards; a new one is queued in arr
							// and added to the parent with one AddRange.
							SubscriberCheckbox sc =
								(SubscriberCheckbox)moleculeControls [key];
							if (sc == null) {
								sc = new SubscriberCheckbox ();
								sc.CheckStateChanged += showConcentration_checkedChangedHandler;
								sc.CheckedChanged += reaction_changedHandler;
								sc.Subscribe = true;
								sc.ValueTransfer = ValueTransfer.DIRECT;
								ControlTrimmer.trim (sc);
								arr.Add (sc);
							}
							else
								moleculeControls.Remove (key);
							// Rebinds on every rebuild, so reused checkboxes follow the current
							// column data; each column's molecules set is expected to hold the
							// show value.
							Value visibilityValue = dataSets [i].getValue ("show" + ReactionText.createMoleculeText (molec, false));
							sc.SetDataSetValue (visibilityValue);
							newMoleculeControls [key] = sc;
							
							key = new MoleculeUIComponentKey (
								molec,
								i,
								SHOW_MOLECULE_CHECKBOX_LABEL);
							GaltaVan.UI.CheckboxLabel cbl =
								(CheckboxLabel)moleculeControls [key];
							if (cbl == null) {
								cbl = new CheckboxLabel ();
								cbl.Font = defaultRTFLabelFont;
								cbl.RTF = ReactionText.createMoleculeRTF (molec);
								cbl.trim ();
								arr.Add (cbl);
							}
							else
								moleculeControls.Remove (key);
							newMoleculeControls [key] = cbl;
							
							sc.Location = new Point (
								columns [i], y);
							// The label starts right after the checkbox in the same column.
							cbl.Location = new Point (
								columns [i] + sc.Width, y);
							
							// The row is as tall as the tallest control across all columns; the
							// next molecule starts below it.
							rowHeight = Math.Max (rowHeight, Math.Max (sc.Height,
												   cbl.Height));
						}						
						y += rowHeight;
					}
				}
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
			if (arr.Count > 0) {
				Control [] ctrls = new Control [arr.Count];
				arr.CopyTo (ctrls);
				ctrl.Controls.AddRange (ctrls);
			}
			return y;
		}

		/// <summary>
		/// Adds a label, an edit and, for panels with a lock position, a locked checkbox for each
		/// molecule of the current pass that is not yet placed and whose show flag is set. Controls
		/// are reused from concentrationControls, and the method returns the y below the rows.
		/// </summary>
		private int addMoleculeConcentrations (int y, ConcentrationData cd,
						       int contentsIndex, CountedMolecule[] molecules,
						       DataSet dataSet,
						       bool showComplexes,
						       ArrayList addedMolecules,
						       Hashtable newConcentrationControls
			)
		{
			Control parent = cd.parent;
			MoleculeUIComponentKey key;
			ArrayList arr = new ArrayList ();

			for (int m = 0; m < molecules.Length; ++ m) {
				Molecule molec = molecules [m].molecule;
				// Show atom types or complex types, depending
				// on the pass.
				if ((molec.countedAtoms.Length == 1 && ! showComplexes)
				    || (molec.countedAtoms.Length > 1 && showComplexes)) {
					// The molecule is recorded even when it turns out hidden, so it is checked
					// only once per panel.
					if (addedMolecules.Contains (molec))
						continue;
					addedMolecules.Add (molec);
					string atomText = ReactionText.createMoleculeText (molec, false);
					string moleculeVisibilityText = "show" + atomText;
					try {

						/* Check if this molecule is visible */
						if (!dataSet.exists (moleculeVisibilityText)
						    || !dataSet.getBoolean (moleculeVisibilityText).booleanValue()) {
							/* If not visible, do not add */
							continue;
						}

						/* Add initial concentration label */
						key = new MoleculeUIComponentKey (
							molec,
							contentsIndex,
							CONCENTRATION_LABEL);
						GaltaVan.UI.RichTextLabel initialConcentrationLabel =
							(RichTextLabel)concentrationControls [key];
						if (initialConcentrationLabel == null) {
							initialConcentrationLabel = new RichTextLabel ();
							string formatStr = LabAssistant.Core.LabAssistantResources
								.GetDefaultString ("ba_initialConcentration");
							// The label is RTF: a font table naming the default label font, then
							// the resource format filled with the molecule in brackets. \fs is in
							// half-points, so the 10 pt font gives \fs20.
							string moleculeStr = @"{\fonttbl \f1 "
								+ defaultRTFLabelFont.Name
								+ @";}"
								+ string.Format (
								formatStr,
								new object[] {
									@"{\f1\fs"
									+ ((int) (defaultRTFLabelFont.SizeInPoints * 2))
									+ @" ["
									+ ReactionText.createMoleculeRTF (molec)
									+ @"]}"});
							initialConcentrationLabel.RTF = moleculeStr + ":";
							initialConcentrationLabel.trim ();
							arr.Add (initialConcentrationLabel);
						} else
							concentrationControls.Remove (key);
						newConcentrationControls [key] = initialConcentrationLabel;

						/* Add initial concentration edit */
						key = new MoleculeUIComponentKey (
							molec,
							contentsIndex,
							CONCENTRATION_EDIT);
						SubscriberEdit initialConcentrationEdit =
							(SubscriberEdit)concentrationControls [key];
						if (initialConcentrationEdit == null) {
							initialConcentrationEdit = new SubscriberEdit ();
							initialConcentrationEdit.Size = cd.editSize;
							initialConcentrationEdit.Format = defaultFormatStr;
							initialConcentrationEdit.Subscribe = true;
							initialConcentrationEdit.ValueTransfer = ValueTransfer.DIRECT;
							initialConcentrationEdit.ExtractValueUnit = true;
							initialConcentrationEdit.TextChanged += reaction_changedHandler;
							arr.Add (initialConcentrationEdit);
						} else
							concentrationControls.Remove (key);
						// Rebound on every rebuild, so a reused edit shows the current
						// concentration value.
						initialConcentrationEdit.SetDataSetValue (dataSet.getValue ("concentration" + atomText));
						newConcentrationControls [key] = initialConcentrationEdit;

						/* Add initial concentration checkbox */
						SubscriberCheckbox initialConcentrationCheckbox = null;
						if (cd.hasLockPosition) {
							key = new MoleculeUIComponentKey (
								molec,
								contentsIndex,
								CONCENTRATION_LOCKED);
							initialConcentrationCheckbox =
								(SubscriberCheckbox)concentrationControls [key];
							if (initialConcentrationCheckbox == null) {
								initialConcentrationCheckbox = new SubscriberCheckbox ();
								initialConcentrationCheckbox.ValueTransfer = ValueTransfer.DIRECT;
								initialConcentrationCheckbox.Text
									= LabAssistant.Core.LabAssistantResources.GetDefaultString ("locked");
								initialConcentrationCheckbox.CheckedChanged += reaction_changedHandler;
								ControlTrimmer.trim (initialConcentrationCheckbox);
								arr.Add (initialConcentrationCheckbox);
							} else
								concentrationControls.Remove (key);
							initialConcentrationCheckbox.SetDataSetValue (dataSet.getValue ("locked" + atomText));
							newConcentrationControls [key] = initialConcentrationCheckbox;
						}

						// Each control is centred vertically in the row. Example: with a row 24
						// high, a 20-high edit sits at y + 2.
						int rowHeight = Math.Max (initialConcentrationLabel.Height, Math.Max (
									     initialConcentrationEdit.Height,
									     (initialConcentrationCheckbox == null) ? 0 : initialConcentrationCheckbox.Height));

						initialConcentrationLabel.Location = new Point (cd.labelPos, y + (rowHeight - initialConcentrationLabel.Height) / 2);
						initialConcentrationEdit.Location = new Point (cd.editPos, y + (rowHeight - initialConcentrationEdit.Height) / 2);
						if (initialConcentrationCheckbox != null)
							initialConcentrationCheckbox.Location = new Point (cd.checkboxPos, y + (rowHeight - initialConcentrationCheckbox.Height) / 2);
						y += rowHeight + VERTICAL_CONTROL_SPACING;
					} catch (DataSetException e) {
						Unexpected.exception (e);
					}
				}
			}
			if (arr.Count > 0) {
				Control [] ctrls = new Control [arr.Count];
				arr.CopyTo (ctrls);
				parent.Controls.AddRange (ctrls);
			}
			return y;
		}

		/// <summary>
		/// Rebuilds every concentration panel from the given molecules sets. Molecules are placed
		/// in reaction order, single-entry ones first and then complexes when shown, once per
		/// panel. Controls still left in the old table afterwards are disposed, and the new table
		/// replaces it.
		/// </summary>
		private void updateConcentrations (DataSet[] contentsDataSets)
		{
			ArrayList addedMolecules = new ArrayList ();
			Hashtable nextConcentrationControls = new Hashtable ();
			for (int j = 0; j < concentrationDatas.Length; ++ j) {
				ConcentrationData cd = concentrationDatas [j];

				// Do the layout update for the concentration panel
				cd.parent.SuspendLayout ();

				int y;
				// Cleared per panel, so the same molecule can get a row in every panel; keys
				// include the panel index, so one new table serves all panels.
				addedMolecules.Clear ();
				y = 0;
				for (int k = 0; k < 2; ++ k) {
					// Ordinary atoms:
					if (k == 1 && !showComplexes)
						break;
					for (int i = 0; i < reactions.Length; ++ i) {
						MolecularReaction r = reactions [i];
						if (r == null)
							continue;

						y = (addMoleculeConcentrations (
							     y, cd, j,
							     r.left, contentsDataSets [j],
							     k != 0,
							     addedMolecules,
							     nextConcentrationControls));
						y = (addMoleculeConcentrations (
							     y, cd, j,
							     r.right, contentsDataSets [j],
							     k != 0,
							     addedMolecules,
							     nextConcentrationControls));
					}
				}

				cd.parent.ResumeLayout ();
			}

			// Whatever is still here was not reused by any panel.
			foreach (Control c in concentrationControls.Values)
				c.Dispose ();
			concentrationControls = nextConcentrationControls;
		}

		private void updateConcentrations ()
		{
			updateConcentrations (extractContentsDataSets ());
		}

		/// <summary>
		/// Rebuilds the visibility checkboxes in two passes (single-entry molecules, then complexes
		/// when shown), then the concentrations, because those depend on the show flags.
		/// </summary>
		private void updateMoleculeCheckboxes (DataSet[] columnDataSets)
		{
			updatingCheckboxes = true;
			showMoleculesParent.SuspendLayout ();
			ArrayList addedMolecules = new ArrayList ();
			Hashtable nextMoleculeControls = new Hashtable ();
			int[] columns = showMoleculesColumns;
			int y = 0;
			for (int k = 0; k < 2; ++ k) {
				// Ordinary atoms:
				if (k == 1 && !showComplexes)
					break;
				for (int i = 0; i < reactions.Length; ++ i) {
					MolecularReaction r = reactions [i];
					if (r == null)
						continue;

					y = (addMoleculeCheckboxes (
						     showMoleculesParent, y,
						     columns,
						     columnDataSets,
						     r.left,
						     k != 0,
						     addedMolecules,
						     nextMoleculeControls));
					y = (addMoleculeCheckboxes (
						     showMoleculesParent, y,
						     columns,
						     columnDataSets,
						     r.right,
						     k != 0,
						     addedMolecules,
						     nextMoleculeControls));
				}
			}
			
			// Disposes checkboxes and labels of molecules no longer in any reaction.
			foreach (Control c in moleculeControls.Values)
				c.Dispose ();
			moleculeControls = nextMoleculeControls;
			showMoleculesParent.ResumeLayout ();
			updatingCheckboxes = false;
			updateConcentrations ();
		}

		private void updateMoleculeCheckboxes ()
		{
			updateMoleculeCheckboxes (extractContentsDataSets ());
		}
		#endregion

		#region Reaction data and UI
		Control reactionsParent;
		int reactionTop;
		int reactionEditPos;
		Size reactionEditSize;
		Size parameterEditSize;
		int kLabelPos, kEditPos, kLockedPos;
		int deltaHLabelPos, deltaHEditPos, deltaHLockedPos;
		int nLabelPos, nEditPos, nLockedPos;
		bool hasLockPositions;
		/// <summary>
		/// Parsed reactions; null where the text did not parse.
		/// </summary>
		MolecularReaction [] reactions;
		/// <summary>
		/// One id per reaction plus a last one for the trailing empty editor.
		/// </summary>
		int [] reactionIds;
		/// <summary>
		/// One DataSet per reaction index holding "reaction", "k", "deltaH", optional "n" and their
		/// lock flags.
		/// </summary>
		VectorValue reactionsData;

		/* This method extracts a boolean value with a certain name from
		 * data. If it is not there, a new value with the default is
		 * generated.
		 */
		private NamedValue extractBoolean (DataSet data, string name, bool defaultValue)
		{
			if (!data.exists (name))
				return new NamedValue (
					name,
					new BooleanValue (defaultValue
							  ? CBoolean.TRUE
							  : CBoolean.FALSE));
			else {
				// Removed from data so the cleanup pass in updateReactionsDataSet does not see it;
				// the caller adds it back afterwards.
				NamedValue value = new NamedValue (name, data.getValue (name));
				data.removeValue (name);
				return value;
			}
		}

		/// <summary>
		/// Like extractBoolean for numbers; a missing value becomes an undefined FloatValue with
		/// the given unit.
		/// </summary>
		private NamedValue extractDouble (DataSet data, string name, string unit)
		{
			if (!data.exists (name))
				return new NamedValue (name, new FloatValue (DoubleEx.Undefined, unit));
			else {
				NamedValue value = new NamedValue (name, data.getValue (name));
				data.removeValue (name);
				return value;
			}
		}
				
		private void addWantedMolecules (CountedMolecule [] molecules, DataSet data,
						 ArrayList wantedValues,
						 ArrayList addedMolecules)
		{
			for (int j = 0; j < molecules.Length; ++ j) {
				// For each molecule moleculeText, we move:
				//  - Visibility
				//  - Locked status
				//  - Concentration
				// to the new data sets, and delete the visibility
				// and lockedness values from the original data:

				Molecule molecule = molecules [j].molecule;

				// Avoid same molecule several times:
				if (addedMolecules.Contains (molecule))
					continue;
				addedMolecules.Add (molecule);
				string atomText = ReactionText.createMoleculeText (molecule, false);
				// Defaults are: not shown, locked, and concentration undefined in mol/dm^3.
				wantedValues.Add (extractBoolean (data,
								  "show" + atomText,
								  false));
				wantedValues.Add (extractBoolean (data,
								  "locked" + atomText,
								  true));
				wantedValues.Add (extractDouble (data,
								 "concentration" + atomText,
								 "mol/dm^3"));
			}
		}

		/// <summary>
		/// Net integer coefficient, right minus left, used as the power of M in k's unit. Example:
		/// A + B = AB with counts 1 gives -1 - 1 + 1 = -1, so the unit is "M^-1". Variable counts
		/// add nothing, and a null reaction gives 0.
		/// </summary>
		private int countUnitPower (MolecularReaction reaction)
		{
			if (reaction == null)
				return 0;
			int count = 0;
			// Left count is negative
			for (int i = 0; i < reaction.left.Length; ++ i) {
				Count mc = reaction.left [i].count;
				if (mc is IntegerCount)
					count -= ((IntegerCount) mc).intValue ();
			}
			// Right count is positive
			for (int i = 0; i < reaction.right.Length; ++ i) {
				Count mc = reaction.right [i].count;
				if (mc is IntegerCount)
					count += ((IntegerCount) mc).intValue ();
			}
			return count;
		}

		/*  Update the local data sets for reactions and concentrations
		 *  so that they are consistent: Atoms removed, new atom
		 *  settings and so on:
		 */
		private void updateReactionsDataSet (DataSet[] contentsDataSets)
		{
			// We cannot do the extractMolecules in any of these
			// functions, because they remove or add things and call
			// methods that remove things. This is also required at
			// startup because by then the contentsDataSets have not
			// yet been setup.

			ArrayList[] wantedValuesArray = new ArrayList [contentsDataSets.Length];
			ArrayList[] addedMoleculesArray = new ArrayList [contentsDataSets.Length];
			AcquiredLock[] lockArray = new AcquiredLock [contentsDataSets.Length];

			int j;
			for (j = 0; j < contentsDataSets.Length; ++ j) {
				wantedValuesArray [j] = new ArrayList ();
				addedMoleculesArray [j] = new ArrayList ();
				// Every molecules set and reactionsData stay locked for the whole update; the
				// finally block releases them all.
				lockArray [j] = contentsDataSets [j].Lock (3);
			}

			AcquiredLock alsLock = reactionsData.Lock (3);

			try {
				// Add missing fields in the reaction data structure:
				for (int i = 0; i < reactions.Length; ++ i) {
					MolecularReaction r = reactions [i];
					DataSet rd;

					// Grows reactionsData so entry i exists for every reaction index, null
					// reactions included, keeping indexes aligned.
					if (reactionsData.Count > i)
						rd = (DataSet) reactionsData [i];
					else {
						rd = new DataSet ();
						reactionsData.Add (rd);
					}

					if (r == null)
						continue;

					// Store reaction for later models
					rd.setString ("reaction", ReactionText.createReactionText (r, false));

					// Add missing fields in the reaction data structure:
					DataSetUtil.addBooleanValue (rd, "lockedK", false);
					DataSetUtil.addFloatValue (rd, "k", "M^" + countUnitPower (r));
					DataSetUtil.addBooleanValue (rd, "lockedDeltaH", false);
					DataSetUtil.addFloatValue (rd, "deltaH", "J/mol");
					if (HasVariableMoleculeCount (r)) {
						DataSetUtil.addBooleanValue (rd, "lockedN", true);
						DataSetUtil.addFloatValue (rd, "n", 1.0);
					}

					// For each reaction: Move the molecules with their settings and locked
					// information to the array lists, but do not add them to the reactions
					// yet (because the reactions may have to be removed)
					for (int d = 0; d < contentsDataSets.Length; ++ d) {
						addWantedMolecules (r.left,
								    contentsDataSets [d],
								    wantedValuesArray [d],
								    addedMoleculesArray [d]);
						addWantedMolecules (r.right,
								    contentsDataSets [d],
								    wantedValuesArray [d],
								    addedMoleculesArray [d]);
					}
				}

				// Go through all remaining settings and remove
				// false flags and undefined values:
				ArrayList removableKeys = addedMoleculesArray [0];
				for (int d = 0; d < contentsDataSets.Length; ++ d) {
					removableKeys.Clear ();
					DataSet dataSet = contentsDataSets [d];
					KeyEnumerator ke = dataSet.enumerateKeys ();
					// Wanted values were moved out, so the values left belong to molecules not in
					// any reaction; false flags and undefined numbers among them are dropped,
					// while set flags and defined numbers stay.
					while (ke.hasMoreKeys ()) {
						string key = ke.nextKey ();
						Value val = dataSet.getValue (key);
						if (val is BooleanValue) {
							if (((BooleanValue) val).Get().booleanValue () == false)
								removableKeys.Add (key);
						} else if (val is FloatValue) {
							if (((FloatValue) val).Get().Valid == false)
								removableKeys.Add (key);
						}
					}
					// Keys are removed after the enumeration has finished, not during it.
					for (int i = 0; i < removableKeys.Count; ++ i) {
						dataSet.removeValue ((string) removableKeys [i]);
					}
					// Re-adds the wanted values, so each molecule of a reaction ends with show,
					// locked and concentration values.
					for (int i = 0; i < wantedValuesArray [d].Count; ++ i) {
						NamedValue val = (NamedValue) wantedValuesArray [d][i];
						dataSet.addValue (val.Value, val.Key);
					}
				}
			} catch (DataSetException e) {
				Unexpected.exception (e);
			} finally {
				alsLock.Unlock ();
				for (int i = 0; i < lockArray.Length; ++ i)
					lockArray [i].Unlock ();
			}
		}

		private void updateReactionsDataSet ()
		{
			updateReactionsDataSet (extractContentsDataSets ());
		}
		
		private static VariableCount FindVariableMoleculeCount (CountedMolecule countedMolecule)
		{
			Count count = countedMolecule.count;
			if (count is VariableCount)
				return (VariableCount) count;
			return null;
		}

		/// <summary>
		/// First variable count in the list, or null when every count is of another kind.
		/// </summary>
		internal static VariableCount FindVariableMoleculeCount (CountedMolecule [] molecules)
		{
			for (int i = 0; i < molecules.Length; ++ i) {
				VariableCount c = FindVariableMoleculeCount (molecules [i]);
				if (c != null)
					return c;
			}
			return null;
		}
				

		/// <summary>
		/// Searches the left side before the right and returns the first variable count found.
		/// </summary>
		public static VariableCount FindVariableMoleculeCount (MolecularReaction reaction)
		{
			VariableCount c = FindVariableMoleculeCount (reaction.left);
			if (c != null)
				return c;
			c = FindVariableMoleculeCount (reaction.right);
			return c;
		}

		/// <summary>
		/// Decides whether a reaction gets "n" values and n controls.
		/// </summary>
		public static bool HasVariableMoleculeCount (MolecularReaction reaction)
		{
			return FindVariableMoleculeCount (reaction) != null;
		}

		/// <summary>
		/// Current reaction-row controls, keyed by reaction id and component type.
		/// </summary>
		Hashtable reactionControls = new Hashtable ();
		/// <summary>
		/// Reaction editors in row order, rebuilt on each update; list index equals reaction index,
		/// and the last entry is the trailing empty editor.
		/// </summary>
		ArrayList reactionEdits = new ArrayList ();
		/// <summary>
		/// Key for a reaction control; Equals and GetHashCode both use only the id and component
		/// type.
		/// </summary>
		private sealed class ReactionUIComponentKey
		{
			internal int reactionID;
			internal int componentType;

			public override int GetHashCode ()
			{
				return reactionID * 1234567 + componentType;
			}

			public override bool Equals (object other)
			{
				if (!(other is ReactionUIComponentKey))
					return false;
				ReactionUIComponentKey that = (ReactionUIComponentKey) other;
				return (that.reactionID == this.reactionID
					&& that.componentType == this.componentType);
			}

			internal ReactionUIComponentKey (ReactionUIComponentKey other)
			{
				this.reactionID = other.reactionID;
				this.componentType = other.componentType;
			}

			internal ReactionUIComponentKey (int reactionID, int componentType)
			{
				this.reactionID = reactionID;
				this.componentType = componentType;
			}
		}

		private const int REACTION_EDIT = 2;
		private const int LOCKED_K_CHECKBOX = 3;
		private const int LOCKED_K_CHECKBOX_LABEL = 4;
		private const int K_EDIT = 5;
		private const int LOCKED_DELTAH_CHECKBOX = 6;
		private const int LOCKED_DELTAH_CHECKBOX_LABEL = 7;
		private const int DELTAH_EDIT = 8;
		private const int LOCKED_N_CHECKBOX = 9;
		private const int LOCKED_N_EDIT = 10;
		private const int N_LABEL = 11;
		private const int N_EDIT = 12;

		private EventHandler reactionEdit_lostFocusHandler;
		private EventHandler reactionEdit_textChangedHandler;
		private EventHandler reaction_changedHandler;

		/// <summary>
		/// Updates the data sets, rebuilds checkboxes and concentrations, then lays out one row per
		/// reaction index: an editor and, for parsed reactions, k, deltaH and optional n controls,
		/// followed by a trailing empty editor for a new reaction. Controls are reused by reaction
		/// id and type, and leftovers are disposed.
		/// </summary>
		private void updateReactions ()
		{
			reactionsParent.SuspendLayout ();
			ArrayList arr = new ArrayList ();
			try {
				DataSet[] contentsDataSets = extractContentsDataSets ();
				updateReactionsDataSet (contentsDataSets);
				updateMoleculeCheckboxes ();
				updateConcentrations ();

				Hashtable nextUiComponents = new Hashtable ();
				reactionEdits.Clear ();
				ReactionUIComponentKey key;
				int top = 0;
				for (int i = 0; i < reactions.Length; ++ i) {
					MolecularReaction reaction = reactions [i];
					// Present for every index because updateReactionsDataSet ran just above.
					DataSet csd = (DataSet) reactionsData [i];
					int reactionId = reactionIds [i];
					key = new ReactionUIComponentKey (reactionId, REACTION_EDIT);
					int rowHeight = reactionEditSize.Height;
					ReactionEdit reactionEdit =
						(ReactionEdit) reactionControls [key];
					if (reactionEdit == null) {
						reactionEdit = new ReactionEdit ();
						reactionEdit.Font = defaultRTFLabelFont;
						// setReaction runs only on creation, so a reused editor keeps the text the
						// user typed.
						reactionEdit.setReaction (reaction);
						reactionEdit.LostFocus += reactionEdit_lostFocusHandler;
						reactionEdit.TextChanged += reactionEdit_textChangedHandler;
						reactionEdit.TextChanged += reaction_changedHandler;
						arr.Add (reactionEdit);
					} else
						reactionControls.Remove (key);
					reactionEdits.Add (reactionEdit);
					nextUiComponents [key] = reactionEdit;
					
					// Reaction must be non-null for the below to work
					CheckboxLabel kLabel = null;
					SubscriberEdit kEdit = null;
					SubscriberCheckbox kLockedCheckbox = null;
					CheckboxLabel deltaHLabel = null;
					SubscriberEdit deltaHEdit = null;
					SubscriberCheckbox deltaHLockedCheckbox = null;
					CheckboxLabel nLabel = null;
					SubscriberEdit nEdit = null;
					SubscriberCheckbox nLockedCheckbox = null;
					if (reaction != null) {

						// k label
						key = new ReactionUIComponentKey (reactionId, LOCKED_K_CHECKBOX_LABEL);
						kLabel = (CheckboxLabel) reactionControls [key];
						if (kLabel == null) {
							kLabel = new CheckboxLabel ();
							kLabel.Font = defaultRTFLabelFont;
							arr.Add (kLabel);
						} else
							reactionControls.Remove (key);
						// Numbered by row position i + 1, refreshed on every rebuild so it follows
						// deletions.
						kLabel.RTF = @"k{\sub " + (i + 1) + "}";
						kLabel.trim ();
						rowHeight = Math.Max (rowHeight, kLabel.Height);
						nextUiComponents [key] = kLabel;

						// K edit
						key = new ReactionUIComponentKey (reactionId, K_EDIT);
						kEdit = (SubscriberEdit)reactionControls [key];
						if (kEdit == null) {
							kEdit = new SubscriberEdit ();
							kEdit.Subscribe = true;
							kEdit.Format = defaultParameterFormatStr;
							kEdit.ValueTransfer = ValueTransfer.DIRECT;
							kEdit.TextChanged += reaction_changedHandler;
							arr.Add (kEdit);
						} else
							reactionControls.Remove (key);
						kEdit.SetDataSetValue (csd.getValue ("k"));
						nextUiComponents [key] = kEdit;

						// Locked K checkbox
						if (hasLockPositions) {
							key = new ReactionUIComponentKey (reactionId, LOCKED_K_CHECKBOX);
							kLockedCheckbox = (SubscriberCheckbox) reactionControls [key];
							if (kLockedCheckbox == null) {
								kLockedCheckbox = new SubscriberCheckbox ();
								kLockedCheckbox.Text = "";
								kLockedCheckbox.Subscribe = true;
								kLockedCheckbox.ValueTransfer = ValueTransfer.DIRECT;
								kLockedCheckbox.CheckedChanged += reaction_changedHandler;
								ControlTrimmer.trim (kLockedCheckbox);
								arr.Add (kLockedCheckbox);
							} else
								reactionControls.Remove (key);
							kLockedCheckbox.SetDataSetValue (csd.getValue ("lockedK"));
							nextUiComponents [key] = kLockedCheckbox;
							rowHeight = Math.Max (rowHeight, kLockedCheckbox.Height);
						}

						// DeltaH label
						key = new ReactionUIComponentKey (reactionId, LOCKED_DELTAH_CHECKBOX_LABEL);
						deltaHLabel = (CheckboxLabel) reactionControls [key];
						if (deltaHLabel == null) {
							deltaHLabel = new CheckboxLabel ();
							deltaHLabel.Font = defaultRTFLabelFont;
							arr.Add (deltaHLabel);
						} else
							reactionControls.Remove (key);
						deltaHLabel.RTF = @"{\f1 D}H{\sub " + (i + 1) + "}";
						deltaHLabel.trim ();
						rowHeight = Math.Max (rowHeight, deltaHLabel.Height);
						nextUiComponents [key] = deltaHLabel;

						// DeltaH edit
						key = new ReactionUIComponentKey (reactionId, DELTAH_EDIT);
						deltaHEdit = (SubscriberEdit)reactionControls [key];
						if (deltaHEdit == null) {
							deltaHEdit = new SubscriberEdit ();
							deltaHEdit.Subscribe = true;
							deltaHEdit.Format = defaultFormatStr;
							deltaHEdit.EditFormat = defaultFormatStr;
							deltaHEdit.ValueTransfer = ValueTransfer.DIRECT;
							deltaHEdit.TextChanged += reaction_changedHandler;
							deltaHEdit.UsePrefix = true;
							deltaHEdit.ParsePrefix = true;
							arr.Add (deltaHEdit);
						} else
							reactionControls.Remove (key);
						deltaHEdit.SetDataSetValue (csd.getValue ("deltaH"));
						nextUiComponents [key] = deltaHEdit;

						// Locked deltaH checkbox
						if (hasLockPositions) {
							key = new ReactionUIComponentKey (reactionId, LOCKED_DELTAH_CHECKBOX);
							deltaHLockedCheckbox = (SubscriberCheckbox) reactionControls [key];
							if (deltaHLockedCheckbox == null) {
								deltaHLockedCheckbox = new SubscriberCheckbox ();
								deltaHLockedCheckbox.Text = "";
								deltaHLockedCheckbox.Subscribe = true;
								deltaHLockedCheckbox.ValueTransfer = ValueTransfer.DIRECT;
								deltaHLockedCheckbox.CheckedChanged += reaction_changedHandler;
								ControlTrimmer.trim (deltaHLockedCheckbox);
								arr.Add (deltaHLockedCheckbox);
							} else
								reactionControls.Remove (key);
							deltaHLockedCheckbox.SetDataSetValue (csd.getValue ("lockedDeltaH"));
							rowHeight = Math.Max (rowHeight, deltaHLockedCheckbox.Height);
							nextUiComponents [key] = deltaHLockedCheckbox;
						}

						if (HasVariableMoleculeCount (reaction)) {
							// n label
							key = new ReactionUIComponentKey (reactionId, N_LABEL);
							nLabel = (CheckboxLabel) reactionControls [key];
							if (nLabel == null) {
								nLabel = new CheckboxLabel ();
								arr.Add (nLabel);
							} else
								reactionControls.Remove (key);
							nLabel.RTF = "n";
							nLabel.trim ();
							rowHeight = Math.Max (rowHeight, nLabel.Height);
							nextUiComponents [key] = nLabel;

							// n edit
							key = new ReactionUIComponentKey (reactionId, N_EDIT);
							nEdit = (SubscriberEdit)reactionControls [key];
							if (nEdit == null) {
								nEdit = new SubscriberEdit ();
								nEdit.Subscribe = true;
								nEdit.Format = defaultParameterFormatStr;
								nEdit.ValueTransfer = ValueTransfer.DIRECT;
								nEdit.TextChanged += reaction_changedHandler;
								arr.Add (nEdit);
							} else
								reactionControls.Remove (key);
							nEdit.SetDataSetValue (csd.getValue ("n"));
							nextUiComponents [key] = nEdit;

							// Locked n checkbox
							if (hasLockPositions) {
								key = new ReactionUIComponentKey (reactionId, LOCKED_N_CHECKBOX);
								nLockedCheckbox = (SubscriberCheckbox) reactionControls [key];
								if (nLockedCheckbox == null) {
									nLockedCheckbox = new SubscriberCheckbox ();
									nLockedCheckbox.Text = "n";
									nLockedCheckbox.Subscribe = true;
									nLockedCheckbox.ValueTransfer = ValueTransfer.DIRECT;
									nLockedCheckbox.CheckedChanged += reaction_changedHandler;
									ControlTrimmer.trim (nLockedCheckbox);
									arr.Add (nLockedCheckbox);
								} else
									reactionControls.Remove (key);
								nLockedCheckbox.SetDataSetValue (csd.getValue ("lockedN"));
								rowHeight = Math.Max (rowHeight, nLockedCheckbox.Height);
								nextUiComponents [key] = nLockedCheckbox;
							}
						}

						// Reaction must be non-null for the above to work
					}

					// The editor is centred in a row that may be taller because of the parameter
					// controls.
					reactionEdit.SetBounds (
						reactionEditPos,
						top + (rowHeight - reactionEditSize.Height) / 2,
						reactionEditSize.Width,
						reactionEditSize.Height);

					if (reaction != null) {
						kLabel.Location = new Point (
							kLabelPos,
							top + (rowHeight - kLabel.Height) / 2);
						// Parameter edits are centred by parameterEditSize, the size setEditSize
						// gives them below.
						kEdit.Location = new Point (
							kEditPos,
							top + (rowHeight - parameterEditSize.Height) / 2);
						kEdit.setEditSize (parameterEditSize.Width, parameterEditSize.Height);
						if (kLockedCheckbox != null)
							kLockedCheckbox.Location = new Point (
								kLockedPos,
								top + (rowHeight - kLockedCheckbox.Height) / 2);

						deltaHLabel.Location = new Point (
							deltaHLabelPos,
							top + (rowHeight - deltaHLabel.Height) / 2);
						deltaHEdit.Location = new Point (
							deltaHEditPos,
							top + (rowHeight - parameterEditSize.Height) / 2);
						deltaHEdit.setEditSize (parameterEditSize.Width, parameterEditSize.Height);
						if (deltaHLockedCheckbox != null)
							deltaHLockedCheckbox.Location = new Point (
								deltaHLockedPos,
								top + (rowHeight - deltaHLockedCheckbox.Height) / 2);

						if (nLabel != null) {
							nLabel.Location = new Point (
								nLabelPos,
								top + (rowHeight - nLabel.Height) / 2);
							nEdit.Location = new Point (
								nEditPos,
								top + (rowHeight - parameterEditSize.Height) / 2);
							nEdit.setEditSize (parameterEditSize.Width, parameterEditSize.Height);
							if (nLockedCheckbox != null)
								nLockedCheckbox.Location = new Point (
									nLockedPos,
									top + (rowHeight - nLockedCheckbox.Height) / 2);
						}
					}
					top += rowHeight + VERTICAL_CONTROL_SPACING;
				}
				
				// The extra id at index reactions.Length keys the trailing editor; typing into it
				// makes reactionEdit_textChanged turn it into a reaction.
				key = new ReactionUIComponentKey (reactionIds [reactions.Length], REACTION_EDIT);
				int rowHeight2 = reactionEditSize.Height;
				ReactionEdit reactionEdit2 =
					(ReactionEdit)reactionControls [key];
				if (reactionEdit2 == null) {
					// Only the lost-focus and text handlers are attached here, not
					// reaction_changedHandler.
					reactionEdit2 = new ReactionEdit ();
					reactionEdit2.Font = defaultRTFLabelFont;
					reactionEdit2.LostFocus += reactionEdit_lostFocusHandler;
					reactionEdit2.TextChanged += reactionEdit_textChangedHandler;
					arr.Add (reactionEdit2);
				} else
					reactionControls.Remove (key);
				// Cleared on each rebuild, so the trailing editor always starts empty.
				reactionEdit2.setReaction (null);
				reactionEdits.Add (reactionEdit2);
				nextUiComponents [key] = reactionEdit2;
				reactionEdit2.SetBounds (
					reactionEditPos,
					top + (rowHeight2 - reactionEditSize.Height) / 2,
					reactionEditSize.Width,
					reactionEditSize.Height);

				foreach (Control c in reactionControls.Values)
					c.Dispose ();
				reactionControls = nextUiComponents;
				// The panel ends half an editor height below the trailing editor.
				reactionsParent.Height = reactionEdit2.Bottom + reactionEdit2.Height / 2;
			} catch (DataSetException e) {
				Unexpected.exception (e);
			} 
			// New controls are added after the try, so those made before an error still appear.
			if (arr.Count > 0) {
				Control [] ctrls = new Control [arr.Count];
				arr.CopyTo (ctrls);
				reactionsParent.Controls.AddRange (ctrls);
			}
			reactionsParent.ResumeLayout ();
		}
		#endregion

		#region API for setting the data and regetting the reactions
		/// <summary>
		/// Hands out reactions.Length + 1 fresh ids. Because every id changes, no reaction-control
		/// key matches on the next rebuild, so all row controls are recreated and the old ones
		/// disposed. Example: 2 reactions with lastReactionId 4 give ids 5, 6, 7.
		/// </summary>
		private void createReactionIds ()
		{
			reactionIds = new int [reactions.Length + 1];
			for (int i = 0; i < reactionIds.Length; ++ i)
				reactionIds [i] = ++ lastReactionId;
		}

		/// <summary>
		/// Single-contents form: wraps the one set in an array and selects index 0.
		/// </summary>
		public void setAllData (
			MolecularReaction[] reactions,
			VectorValue reactionsData,
			DataSet contentsData)
		{
			this.reactions = reactions;
			this.reactionsData = reactionsData;
			this.contentsDatas = new DataSet [] { contentsData };
			this.contentsIndex = 0;
			createReactionIds ();
			if (isStarted)
				updateReactions ();
		}

		public void setAllData (
			MolecularReaction[] reactions,
			VectorValue reactionsData,
			DataSet[] contentsDatas,
			int contentsIndex)
		{
			this.reactions = reactions;
			this.reactionsData = reactionsData;
			this.contentsDatas = contentsDatas;
			this.contentsIndex = contentsIndex;
			createReactionIds ();
			if (isStarted)
				updateReactions ();
		}

		/// <summary>
		/// reactionsData is not resized here; updateReactionsDataSet extends it to the new reaction
		/// count.
		/// </summary>
		public void setReactions (MolecularReaction[] reactions)
		{
			this.reactions = reactions;
			createReactionIds ();
			if (isStarted)
				updateReactions ();
		}

		public MolecularReaction[] getReactions ()
		{
			return reactions;
		}

		/// <summary>
		/// Index reactions.Length returns the trailing editor's text.
		/// </summary>
		public string getReactionText (int index)
		{
			return ((ReactionEdit) reactionEdits [index]).getReactionText ();
		}

		public void setReactionsData (VectorValue reactionsData)
		{
			this.reactionsData = reactionsData;
			if (isStarted)
				updateReactions ();
		}

		/// <summary>
		/// Only data, checkboxes and concentrations are refreshed here; the reaction rows are not
		/// rebuilt.
		/// </summary>
		public void setContentsData (DataSet contentsData)
		{
			this.contentsDatas = new DataSet [] { contentsData };
			this.contentsIndex = 0;
			if (isStarted) {
				updateReactionsDataSet ();
				updateMoleculeCheckboxes ();
			}
		}

		public void setContentsDatas (DataSet[] contentsDatas, int contentsIndex)
		{
			this.contentsDatas = contentsDatas;
			this.contentsIndex = contentsIndex;
			if (isStarted) {
				updateReactionsDataSet ();
				updateMoleculeCheckboxes ();
			}
		}
	
		/// <summary>
		/// Only grows the array; the new set is shown after a later refresh selects or rebuilds it.
		/// </summary>
		public void addContentsData (DataSet contentsData)
		{
			this.contentsDatas = 
				MemUtilities.realloc (contentsDatas, contentsDatas.Length + 1);
			this.contentsDatas [this.contentsDatas.Length - 1] = contentsData;
		}

		public void setContentsIndex (int index)
		{
			this.contentsIndex = index;
			if (isStarted) {
				updateReactionsDataSet ();
				updateMoleculeCheckboxes ();
			}
		}

		/// <summary>
		/// Rebuilds reactions from the stored "reaction" strings, one per reactionsData entry, with
		/// fresh ids.
		/// </summary>
		private void BuildReactions ()
		{
			reactions = new MolecularReaction[reactionsData.Count];
			createReactionIds ();
			for (int i = 0; i < reactions.Length; ++ i) {
				DataSet csd = (DataSet) reactionsData [i];
				try {
					reactions [i] = parser.parse(csd.getString ("reaction"));
				} catch (ParseFailedException) {
					reactions [i] = null;
				}
			}
		}

		/// <summary>
		/// Takes the reaction list from the merge data. Existing reaction entries are overwritten
		/// key by key and extra ones are appended as clones; then each contents set merges tags and
		/// per-molecule values from mergeContentsData in the same way. The UI is rebuilt at the end
		/// regardless of isStarted.
		/// </summary>
		public void mergeModels (VectorValue mergeReactionsData, DataSet mergeContentsData)
		{
			reactions = new MolecularReaction[mergeReactionsData.Count];
			createReactionIds ();
			for (int i = 0; i < reactions.Length; ++ i) {
				DataSet mergeReactionData = (DataSet) mergeReactionsData [i];
				DataSet merged;
				try {
					reactions [i] = parser.parse (
						mergeReactionData.getString ("reaction"));
				} catch (ParseFailedException) {
					reactions [i] = null;
				}

				if (i < reactionsData.Count) {
					merged = (DataSet) reactionsData [i];
				
					/* When merging, always use the settings from
					 * the merge data set: */
					KeyEnumerator ke = mergeReactionData.enumerateKeys ();
					while (ke.hasMoreKeys ()) {
						string key = ke.nextKey ();
						if (merged.exists (key))
							merged.removeValue (key);
						// Keys present only in the existing entry are kept; keys from the merge
						// entry replace or add.
						merged.addValue ((Value) mergeReactionData.getValue (key).Clone (), key);
					}
				} else
					reactionsData.Add ( (DataSet) mergeReactionData.Clone ());
			}
				
			for (int index = 0; index < contentsDatas.Length; ++ index) {
				DataSet merged = contentsDatas [index];
			
				KeyEnumerator ke = mergeContentsData.enumerateKeys ();
				while (ke.hasMoreKeys ()) {
					string tag = ke.nextKey ();
					DataSet mergeMols = mergeContentsData.getDataSet (tag);
				
					if (merged.exists (tag)) {
						DataSet mergeMolecules = mergeMols.getDataSet ("molecules");
						// Addresses the molecules set under the tag by a dotted path.
						string path = tag + ".molecules";
						if (merged.exists (path)) {
							DataSet molecules = merged.getDataSet (path);
							KeyEnumerator ke2 = mergeMolecules.enumerateKeys ();
							while (ke2.hasMoreKeys ()) {
								string tag2 = ke2.nextKey ();
								if (molecules.exists (tag2))
									molecules.removeValue (tag2);
								molecules.addValue ((Value) mergeMolecules.getValue (tag2).Clone (), tag2);
							}
						} else
							merged.addValue ((DataSet) mergeMolecules.Clone (), path);
					} else 
						merged.addValue ((DataSet) mergeMols.Clone (), tag);
				}
			}

			updateReactions ();
		}

		public void ShowComplexes (bool show)
		{
			showComplexes = show;
			if (isStarted)
				updateMoleculeCheckboxes ();
		}

		public TextReactionParser getParser ()
		{
			return parser;
		}

		EventHandler onReactionDataChangedHandler;

		public void addOnReactionDataChanged (EventHandler value)
		{
			onReactionDataChangedHandler += value;
		}

		public void removeOnReactionDataChanged (EventHandler value)
		{
			onReactionDataChangedHandler -= value;
		}

		/// <summary>
		/// Raised by reaction_changed when bound controls report a change.
		/// </summary>
		protected void onReactionDataChanged (EventArgs e)
		{
			if (onReactionDataChangedHandler != null)
				onReactionDataChangedHandler (this, e);
		}

		/// <summary>
		/// The setters refresh the UI only while this is true; stop() just clears it and leaves the
		/// controls in place.
		/// </summary>
		bool isStarted = false;
		/// <summary>
		/// Supplies empty defaults for any data not set, including a contents set with one empty
		/// "ampoule" entry, then parses, fills values and builds every panel.
		/// </summary>
		public void start ()
		{
			isStarted = true;
			if (reactions == null) {
				reactions = new MolecularReaction [0];
				reactionIds = new int [0];
			}
			if (reactionsData == null)
				reactionsData = new VectorValue ();
			if (contentsDatas == null) {
				contentsDatas = new DataSet[] { new DataSet () };
				contentsDatas [0].addDataSet (null, "ampoule");
			}
			// Taken before BuildReactions, which reads only reactionsData.
			DataSet[] allCds = extractContentsDataSets ();
			BuildReactions ();
			updateReactionsDataSet (allCds);
			updateReactions ();
		}

		public void stop ()
		{
			isStarted = false;
		}

		private void showConcentration_checkStateChanged (object source, EventArgs e)
		{
			// Ignored while updateMoleculeCheckboxes is rebinding checkboxes; that method rebuilds
			// concentrations itself once at the end.
			if (updatingCheckboxes == false)
				updateConcentrations ();
		}

		private void reactionEdit_lostFocus (object source, EventArgs e)
		{
			// The trailing editor's index equals reactions.Length, so it never triggers deletion
			// here.
			int index = reactionEdits.IndexOf (source);
			if (index >= 0 && index < reactions.Length) {
				/* Remove reactant if empty */
				ReactionEdit re = (ReactionEdit) source;
				string rs = re.getReactionText ();
				// Clearing a reaction's text and leaving the field deletes that reaction, its id
				// and its entry in reactionsData, so the reactions after it keep their own data.
				if (rs == null || rs.Length == 0) {
					reactionsData.RemoveAt (index);
					MolecularReaction[] nr = 
						MemUtilities.realloc (reactions, reactions.Length - 1);
					// The id array keeps the trailing editor's id last. Example: ids [10, 11, 12,
					// 13] for three reactions; removing index 1 gives [10, 12, 13].
					int[] ni = MemUtilities.realloc (reactionIds, reactions.Length);
					int j = 0;
					for (int i = 0; i < reactions.Length; ++ i) {
						if (i != index) {
							nr [j] = reactions [i];
							ni [j ++] = reactionIds [i];
						}
					}
					ni [j] = reactionIds [reactions.Length];
					reactions = nr;
					reactionIds = ni;
				}
				// Runs on every focus loss of a reaction editor, not only after deletion.
				updateReactions ();
			}
		}



		private void reactionEdit_textChanged (object source, EventArgs e)
		{
			int index = reactionEdits.IndexOf (source);
			if (index >= 0) {
				// Text typed into the trailing editor appends a reaction slot and a new id for the
				// next trailing editor. Example: ids [5, 6, 7] become [5, 6, 7, 8], and the editor
				// keyed by 7 becomes reaction 3.
				if (index >= reactions.Length) {
					reactions = 
						MemUtilities.realloc (reactions, reactions.Length + 1);
					reactionIds = MemUtilities.realloc (reactionIds, reactionIds.Length + 1);
					reactionIds [reactionIds.Length - 1] = ++ lastReactionId;
				}
				try {
					string text = ((ReactionEdit) source).getReactionText ();
					reactions [index] = parser.parse (text);

				} catch (ParseFailedException) {
					reactions [index] = null;
				}
				updateReactions ();
			}
		}

		private void reaction_changed (object source, EventArgs e)
		{
			// Forwards any value change in the bound controls to subscribers, with this helper as
			// sender.
			onReactionDataChanged (e);
		}
		#endregion
	}
}
