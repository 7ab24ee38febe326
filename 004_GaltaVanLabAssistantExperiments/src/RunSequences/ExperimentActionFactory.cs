/*
 * Offers one experiment-level run-sequence action, adding a comment, and builds the executor that
 * runs it. GetAvailableActions and CanCreateAction allow it only when every operand is an
 * ExperimentSequenceOperand. GetAvailableActions also lists it when the operand array is null.
 * CreateAction checks the operands, casts them and wraps them in an AddCommentAction.
 * CreateActionExecutor pairs that action with the given operand provider. Any other id or action
 * type yields null rather than an error.
 */
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
    class ExperimentActionFactory : ISequenceActionFactory, IActionExecutorFactory
    {
        #region ISequenceActionFactory Members

        /// <summary>
        /// Returns false for a null or empty array, and a single non-experiment operand rejects the
        /// whole selection.
        /// </summary>
        bool AreControllers( IRunSequenceOperand[] sequenceOperands )
        {
            if( sequenceOperands == null || sequenceOperands.Length == 0 )
                return false;

            for( Int32 i = 0; i < sequenceOperands.Length; i++ )
            {
                if( !( sequenceOperands[i] is ExperimentSequenceOperand ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Expects AreControllers to have returned true first; otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        ExperimentSequenceOperand[] GetExperimentOperands( IRunSequenceOperand[] sequenceOperands )
        {
            ExperimentSequenceOperand[] experimentOperands = new ExperimentSequenceOperand[sequenceOperands.Length];

            for( Int32 i = 0; i < sequenceOperands.Length; i++ )
            {
                experimentOperands[i] = (ExperimentSequenceOperand)sequenceOperands[i];
            }

            return experimentOperands;
        }

        public SequenceItemDescription[] GetAvailableActions( IRunSequenceOperand[] sequenceOperands )
        {
            List<SequenceItemDescription> availableActions = new List<SequenceItemDescription>();

            // A null array still lists the comment action, while an empty array lists nothing
            // because AreControllers rejects it.
            if( sequenceOperands == null )
            {
                availableActions.Add( AddCommentAction );
            }
            else if( AreControllers( sequenceOperands ) )
            {
                availableActions.Add( AddCommentAction );
            }

            return availableActions.ToArray();
        }

        /// <summary>
        /// Shared by every factory instance; its id is the one CreateAction and CanCreateAction
        /// compare against.
        /// </summary>
        static readonly SequenceItemDescription AddCommentAction =
            new SequenceItemDescription( "Add comment", "Adds a comment to the selected experiment",
            ExperimentActionIds.AddComment );

        public IAction CreateAction( SequenceItemId idAction, IRunSequenceOperand[] sequenceOperands,
            SequenceItemSettings defaultSettings )
        {
            if( idAction == ExperimentActionIds.AddComment )
            {
                // Checking before GetExperimentOperands turns mismatched operands into an
                // InvalidOperationException instead of an InvalidCastException.
                if( AreControllers( sequenceOperands ) == false )
                    throw new InvalidOperationException( "Cannot create the requested action using the supplied operands." );

                ExperimentSequenceOperand[] operands = GetExperimentOperands( sequenceOperands );

                return new AddCommentAction( idAction, operands, defaultSettings );
            }

            // Any id other than AddComment yields null, so callers should check CanCreateAction
            // first.
            return null;
        }

        public bool CanCreateAction( SequenceItemId idAction, IRunSequenceOperand[] sequenceOperands )
        {
            return idAction == ExperimentActionIds.AddComment && AreControllers( sequenceOperands );
        }

        #endregion

        #region IActionExecutorFactory Members


        public IActionExecutor CreateActionExecutor( IAction action, ISequenceOperandsProvider resolverProvider )
        {
            // Only AddCommentAction instances get an executor; any other action falls through to
            // null.
            if( action is AddCommentAction )
                return new AddCommentActionExecutor( (AddCommentAction)action, resolverProvider );

            return null;
        }

        #endregion
    }

    public class ExperimentActionIds
    {
        /// <summary>
        /// Fixed identifier compared against idAction in CreateAction and CanCreateAction.
        /// </summary>
        public static readonly SequenceItemId AddComment = new SequenceItemId( "{4C489FEC-3E19-4596-BA6C-B9294D68E83B}" );
    }
}
