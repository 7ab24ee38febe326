/*
 * Wizard page that lets the user pick how a linear combination aligns source points: by absolute
 * time, relative time or generic coordinate. The control is its own page, properties interface and
 * creation phase. Valid follows whether any button is checked and Modified turns true on the first
 * change; Complete builds an empty linear combination table for the chosen alignment and wraps it
 * in a PropertiesAdjustPhase.
 */
using System;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
    /// <inheritdoc />
    public partial class LinearComboCreationControl :
        UserControl, ICustomWizardPagePhase, ICreationPhase, ITableCalculatorPropertiesInterface
    {
        /// <summary>
        /// Starts false and is set true on any radio change; nothing here resets it.
        /// </summary>
        private readonly Property<bool> m_modified = new Property<bool>();
        private readonly Property<bool> m_valid = new Property<bool>();

        public LinearComboCreationControl()
        {
            InitializeComponent();
            // Sets Valid from the initial radio state; with none checked, Set leaves it false and
            // raises no event.
            UpdateEnables();
        }

        private bool AnyChecked
        {
            get
            {
                return radioAbsolute.Checked | radioRelative.Checked | radioGeneric.Checked;
            }
        }

        public IReadProperty<bool> Modified
        {
            get { return m_modified.Reader; }
        }

        public IReadProperty<bool> Valid
        {
            get { return m_valid.Reader; }
        }

        /// <summary>
        /// Returns null when a choice has been made.
        /// </summary>
        public ValidationErrors ValidateProperties()
        {
            if (!AnyChecked)
            {
                return new ValidationErrors("No coordinate combination type selected");
            }
            return null;
        }

        public void ApplyProperties()
        {
        }

        public Control Page
        {
            get { return this; }
        }

        public ITableCalculatorPropertiesInterface Interface
        {
            get { return this; }
        }

        /// <summary>
        /// Needs a checked button, which ValidateProperties checks; with none, it throws
        /// InternalErrorException. The table starts with no terms.
        /// </summary>
        public ICreationPhase Complete()
        {
            TableValue table;
            ColumnInfoEditFlags propMask = ColumnInfoEditFlags.All;
            if(radioAbsolute.Checked)
            {
                TableCalculator.ColumnInfo dataColumn = TableCalculator.DefaultColumnInfoData;
                TableCalculator.ColumnInfo keyColumn = TableCalculator.DefaultColumnInfoTime;
                table = LinearComboFactory.CreateLinearCombination(dataColumn, keyColumn,
                    new LinearTerm[]{});
                // keep the key column property the same as the other set
                propMask = ColumnInfoEditFlags.All & ~ColumnInfoEditFlags.Unit;
            }
            else if (radioRelative.Checked)
            {
                TableCalculator.ColumnInfo dataColumn = TableCalculator.DefaultColumnInfoData;
                // Relative time uses the default coordinate key with its own "Time" name and "s"
                // unit.
                TableCalculator.ColumnInfo keyColumn = new TableCalculator.ColumnInfo(
                    TableCalculator.DefaultKeyColumnCoord, "Time", "Time", "s");
                table = LinearComboFactory.CreateLinearCombination(dataColumn, keyColumn,
                    new LinearTerm[]{});
                // As with absolute time, the unit is excluded from the mask so the key column's
                // unit cannot be changed; the generic case leaves the mask at All.
                propMask = ColumnInfoEditFlags.All & ~ColumnInfoEditFlags.Unit;
            }
            else if(radioGeneric.Checked)
            {
                TableCalculator.ColumnInfo dataColumn = TableCalculator.DefaultColumnInfoData;
                TableCalculator.ColumnInfo keyColumn = TableCalculator.DefaultColumnInfoCoord;
                table = LinearComboFactory.CreateLinearCombination(dataColumn, keyColumn,
                    new LinearTerm[]{});
            }
            else
            {
                throw new GaltaVan.Util.InternalErrorException();
            }
            CreatedTable createdTable = new CreatedTable(table, propMask);
            return new PropertiesAdjustPhase(createdTable);
        }

        private void UpdateEnables()
        {
            bool valid = AnyChecked;
            PropertySetter.Set(m_valid, valid);
        }

        /// <summary>
        /// Fires both for the button turning off and the one turning on; after the first change,
        /// Set on Modified is a no-op.
        /// </summary>
        private void radio_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnables();
            PropertySetter.Set(m_modified, true);
        }
    }
}
