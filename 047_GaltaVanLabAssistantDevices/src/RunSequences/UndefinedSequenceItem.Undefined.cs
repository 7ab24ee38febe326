using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// Base class for items referring to an undefined sequence item type. This is typically used as a placeholer when
    /// a configuration could not be deserialized, e.g. because a device is missing.
    /// </summary>
    public abstract class UndefinedSequenceItem : RunSequenceItem {
        /// <summary>
        /// The id the item should have had; the base is given SequenceItemId.Empty, so Identifier
        /// never reports this value.
        /// </summary>
        private SequenceItemId m_wantedId;
        private ReadOnlyCollection<IRunSequenceOperand> m_operands;
        private SequenceItemSettings m_settings;

        /// <summary>
        /// Construtor for an UndefinedSequenceItem
        /// </summary>
        /// <param name="wantedId">The missing id</param>
        /// <param name="operands">The operands</param>
        /// <param name="settings">The settings</param>
        public UndefinedSequenceItem( SequenceItemId wantedId, IList<IRunSequenceOperand> operands, SequenceItemSettings settings )
            : base( SequenceItemId.Empty, Guid.NewGuid() ) {
            m_wantedId = wantedId;
            // Operands are kept read-only so the placeholder keeps what was read from the
            // configuration unchanged.
            m_operands = ArrayUtilities.AsReadOnly( operands );
            // Settings are stored as given, possibly null, and are exposed only through
            // WantedSettings; CreateSettings returns null for the item's own settings.
            m_settings = settings;
        }

        /// <summary>
        /// Returns no settings, as an undefined item has none of its own.
        /// </summary>
        protected override SequenceItemSettings CreateSettings() {
            return null;
        }

        /// <summary>
        /// Gets the wanted id for this item type.
        /// </summary>
        public SequenceItemId WantedIdentifier {
            get {
                return m_wantedId;
            }
        }

        /// <summary>
        /// Returns the description indicating that no action type was specified
        /// </summary>
        public override string RtfDescription {
            get {
                return "Undefined";
            }
        }

        /// <summary>
        /// Gets the wanted settings for this item.
        /// </summary>
        public SequenceItemSettings WantedSettings {
            get {
                return m_settings;
            }
        }

        /// <summary>
        /// Returns the wrapped operands.
        /// </summary>
        public override ReadOnlyCollection<IRunSequenceOperand> Operands {
            get {
                return m_operands;
            }
        }
    }

    /// <summary>
    /// Class for items referring to an undefined action item type. This is typically used as a placeholer when
    /// a configuration could not be deserialized, e.g. because a device is missing.
    /// </summary>
    public class UndefinedActionItem : UndefinedSequenceItem, IAction {
        /// <summary>
        /// Constructor for an UndefinedActionItem 
        /// </summary>
        /// <param name="id">The wanted id</param>
        /// <param name="operands">The operands</param>
        /// <param name="settings">The settings</param>
        public UndefinedActionItem( SequenceItemId id, IList<IRunSequenceOperand> operands, SequenceItemSettings settings )
            : base( id, operands, settings ) {
        }

        /// <summary>
        /// Returns and error reporting that no action type was specified
        /// </summary>
        public override ValidationErrors Validate( ISequenceOperandsProvider resolverProvider ) {
            // Always returns at least one error, so a sequence holding a placeholder action never
            // passes validation.
            ValidationErrors errors = new ValidationErrors();

            // An empty operand list adds a second error in addition to the missing action.
            if( Operands.Count == 0 ) {
                errors.AddError( "operands", "No operand specified." );
            }

            errors.AddError( "action", "No action has been defined." );

            return errors;
        }

        /// <summary>
        /// Returns success for this item as nothing is actually done.
        /// </summary>
        public override ValidationErrors ValidateSettings( ISequenceOperandsProvider resolverProvider ) {
            // Settings are not checked because the placeholder runs nothing; the missing action is
            // already reported by Validate.
            return new ValidationErrors();
        }

        /// <summary>
        /// Returns a clone of this item.
        /// </summary>
        public override IRunSequenceItem Clone( bool createNewInstanceId ) {
            // The clone passes WantedIdentifier and WantedSettings, and createNewInstanceId is not
            // used.
            return new UndefinedActionItem( this.WantedIdentifier, this.Operands, WantedSettings != null ? WantedSettings.Clone() : null );
        }

        /// <summary>
        /// Returns true if the two specified instances are in fact the same instance.
        /// </summary>
        public bool ContentsEquals( IAction other ) {
            // Only reference identity counts; two placeholders with equal ids and operands are
            // still not equal.
            return other == this;
        }
    }

    /// <summary>
    /// Class for items referring to an undefined condition item type. This is typically used as a placeholer when
    /// a configuration could not be deserialized, e.g. because a device is missing.
    /// </summary>
    public class UndefinedConditonItem : UndefinedSequenceItem, ISequenceCondition {
        /// <summary>
        /// Constructor for an UndefinedConditionItem 
        /// </summary>
        /// <param name="id">The wanted id</param>
        /// <param name="operands">The operands</param>
        /// <param name="settings">The settings</param>
        public UndefinedConditonItem( SequenceItemId id, IList<IRunSequenceOperand> operands, SequenceItemSettings settings ) : base( id, operands, settings ) {
        }

        /// <summary>
        /// Returns and error reporting that no condition type was specified
        /// </summary>
        public override ValidationErrors Validate( ISequenceOperandsProvider resolverProvider ) {
            // Always returns at least one error, so a sequence holding a placeholder condition
            // never passes validation.
            ValidationErrors errors = new ValidationErrors();

            if( Operands.Count == 0 ) {
                errors.AddError( "operands", "No operand specified." );
            }

            errors.AddError( "condition", "No condition has been defined." );

            return errors;
        }

        /// <summary>
        /// Returns success for this item as nothing is actually done.
        /// </summary>
        public override ValidationErrors ValidateSettings( ISequenceOperandsProvider resolverProvider ) {
            // Settings are not checked because the placeholder evaluates nothing.
            return new ValidationErrors();
        }

        /// <summary>
        /// Returns a clone of this item.
        /// </summary>
        public override IRunSequenceItem Clone( bool createNewInstanceId ) {
            // As with the action placeholder, the clone is built from WantedIdentifier and ignores
            // createNewInstanceId.
            return new UndefinedConditonItem( this.WantedIdentifier, this.Operands, WantedSettings != null ? WantedSettings.Clone() : null );
        }

        /// <summary>
        /// Returns true if the two specified instances are in fact the same instance.
        /// </summary>
        public bool ContentsEquals( ISequenceCondition other ) {
            // Reference identity only.
            return other == this;
        }
    }
}
