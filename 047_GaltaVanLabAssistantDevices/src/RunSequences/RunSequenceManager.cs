using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Devices.Configuration;
using GaltaVan.LabAssistant.Security;
using System.Resources;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Resources;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.IO.RunSequences;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    /// <summary>
    /// Manager for the available run sequence actions, conditions and executors.
    /// </summary>
    public static class RunSequenceManager
    {
        /// <summary>
        /// The debug logger
        /// </summary>
        private readonly static ILogger dbgLogger;

        /// <summary>
        /// The action factories.
        /// </summary>
        private static List<ISequenceActionFactory> m_actionFactories;

        /// <summary>
        /// The action executor factories.
        /// </summary>
        private static List<IActionExecutorFactory> m_actionExecutorFactories;

        /// <summary>
        /// The condition factories.
        /// </summary>
        private static List<ISequenceConditionFactory> m_conditionFactories;

        /// <summary>
        /// The condition evaluator factories.
        /// </summary>
        private static List<IConditionEvaluatorFactory> m_conditionEvaluatorFactories;

        /// <summary>
        /// The sequence executor factories
        /// </summary>
        private static List<ISequenceExecutorFactory> m_sequenceExecutorFactories;

        /// <summary>
        /// Initializes the <see cref="RunSequenceManager"/> class.
        /// </summary>
        static RunSequenceManager()
        {
            // The logger is created first because the registration below and every lookup may log
            // through it.
            dbgLogger = LoggerManager.GetLogger(typeof(RunSequenceManager));
            
            m_actionFactories = new List<ISequenceActionFactory>();
            m_actionExecutorFactories = new List<IActionExecutorFactory>();
            m_conditionFactories = new List<ISequenceConditionFactory>();
            m_conditionEvaluatorFactories = new List<IConditionEvaluatorFactory>();
            m_sequenceExecutorFactories = new List<ISequenceExecutorFactory>();

            // The delay condition is always registered before any caller can add factories, so it
            // is first in lookup order.
            RegisterConditionFactory(new DelayConditionFactory());
        }

        #region Actions
        /// <summary>
        /// Gets the available actions.
        /// </summary>
        /// <param name="operands">The operands that the actions have to/can use.</param>
        /// <returns></returns>
        public static SequenceItemDescription[] GetAvailableActions(IRunSequenceOperand[] operands)
        {
            List<SequenceItemDescription> availableActions = new List<SequenceItemDescription>();
            // An empty registry gives an empty array, never null.
            foreach (ISequenceActionFactory factory in m_actionFactories)
            {
                availableActions.AddRange(factory.GetAvailableActions(operands));
            }

            return availableActions.ToArray();
        }

        /// <summary>
        /// Creates an run sequence action.
        /// </summary>
        /// <param name="idAction">The id of the action to create.</param>
        /// <param name="operands">The operands that the action should use.</param>
        /// <param name="settings">The type specific settings to the action.</param>
        /// <returns>The created action.</returns>
        public static IAction CreateAction(SequenceItemId idAction, IRunSequenceOperand[] operands, SequenceItemSettings settings)
        {
            // The first registered factory that accepts the id and operands wins, so registration
            // order decides between overlapping factories.
            foreach (ISequenceActionFactory factory in m_actionFactories)
            {
                if (factory.CanCreateAction(idAction, operands))
                {
                   return factory.CreateAction(idAction, operands, settings);
                }
            }

            // A null return means no factory claimed the id; callers must check for it, because
            // nothing is logged here.
            return null;
        }

        /// <summary>
        /// Creates the <see cref="IActionExecutor"/> that executest the
        /// specified <see cref="IAction"/>.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="resolverProvider">The resolver context.</param>
        /// <returns></returns>
        public static IActionExecutor CreateActionExecutor(IAction action, ISequenceOperandsProvider resolverProvider)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            foreach (IActionExecutorFactory factory in m_actionExecutorFactories)
            {
                // A factory declines by returning null, and the search moves on to the next one.
                IActionExecutor result = factory.CreateActionExecutor(action, resolverProvider);
                if (result != null)
                    return result;
            }

            // Unlike CreateAction, this failure is logged before null is returned.
            dbgLogger.Error("Failed to create action executor: " + action.Identifier);
            return null;
        }
        #endregion

        #region Conditions
        /// <summary>
        /// Get all available conditions for the sequence.
        /// </summary>
        /// <param name="operands">The operands that the conditions should use.</param>
        /// <param name="usage">The condition usage to get.</param>
        /// <returns>An array containing all available conditions.</returns>
        public static SequenceItemDescription[] GetAvailableConditions(IRunSequenceOperand[] operands, SequenceConditionUsage usage)
        {
            List<SequenceItemDescription> availableConditions = new List<SequenceItemDescription>();
            foreach (ISequenceConditionFactory factory in m_conditionFactories)
            {
                SequenceItemDescription[] conditions = factory.GetAvailableConditions(operands);
                foreach (SequenceItemDescription condition in conditions)
                {
                    // All acts as a wildcard on either side. A condition marked All matches any
                    // usage, and asking for All returns every condition.
                    if (condition.Usage == usage || condition.Usage == SequenceConditionUsage.All || usage == SequenceConditionUsage.All)
                    {
                        availableConditions.Add(condition);
                    }
                }
            }

            return availableConditions.ToArray();
        }

        /// <summary>
        /// Creates an run sequence conditon.
        /// </summary>
        /// <param name="idCondition">The id of the condition to create.</param>
        /// <param name="operands">The operands that the condition should use.</param>
        /// <param name="settings">The settings used to create the condition.</param>
        /// <returns>The created condition.</returns>
        public static ISequenceCondition CreateCondition(SequenceItemId idCondition, IRunSequenceOperand[] operands, SequenceItemSettings settings)
        {
            foreach (ISequenceConditionFactory factory in m_conditionFactories)
            {
                if (factory.CanCreateCondition(idCondition, operands))
                {
                    // First match wins, as with actions.
                    return factory.CreateCondition(idCondition, operands, settings);
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the <see cref="ISequenceConditionEvaluator"/> that evaluates the
        /// specified <see cref="ISequenceCondition"/>.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="context">The resolver context.</param>
        /// <returns></returns>
        public static ISequenceConditionEvaluator CreateConditionEvaluator(ISequenceCondition condition, ConditionEvaluatorContext context)
        {
            if (condition == null)
                throw new ArgumentNullException("condition");

            foreach (IConditionEvaluatorFactory factory in m_conditionEvaluatorFactories)
            {
                ISequenceConditionEvaluator result = factory.CreateConditionEvaluator(condition, context);
                if (result != null)
                    return result;
            }

            dbgLogger.Error("Failed to create condition evaluator: " + condition.Identifier);
            return null;
        }
        #endregion

        #region Executors
        /// <summary>
        /// Creates a <see cref="SequenceExecutor"/> that can execute the specified sequence,
        /// using the specified operandsProvider.
        /// </summary>
        /// <param name="operandsProvider">The operand resolver provider.</param>
        /// <param name="sequence">The run sequence to be executed.</param>
        /// <returns></returns>
        public static SequenceExecutor CreateSequenceExecutor(ISequenceOperandsProvider operandsProvider, RunSequence sequence)
        {
            foreach (ISequenceExecutorFactory factory in m_sequenceExecutorFactories)
            {
                SequenceExecutor result = factory.CreateExecutor(operandsProvider, sequence);
                if (result != null)
                    return result;
            }

            // sequence is not null-checked, so a null sequence with no matching factory throws
            // here rather than returning null.
            dbgLogger.Error("Failed to create sequence executor: " + sequence.DisplayName);
            return null;
        }
        #endregion

        #region Misc
        /// <summary>
        /// Gets an item with the specified identifier. 
        /// For performance reasons it is recommended that the item is retrieved directly 
        /// via. the factory for the item.
        /// </summary>
        /// <param name="sequenceItemId">The sequence item id.</param>
        /// <returns></returns>
        public static SequenceItemDescription GetItemWithId(SequenceItemId sequenceItemId)
        {
            foreach (ISequenceActionFactory factory in m_actionFactories)
            {
                // Passing null operands assumes every factory treats null as "describe
                // everything". Actions are searched before conditions, so an id present in both
                // resolves to the action.
                SequenceItemDescription[] itemDescs = factory.GetAvailableActions(null);
                foreach (SequenceItemDescription itemDesc in itemDescs)
                {
                    if (itemDesc.Id == sequenceItemId)
                    {
                        return itemDesc;
                    }
                }
            }

            foreach (ISequenceConditionFactory factory in m_conditionFactories)
            {
                SequenceItemDescription[] itemDescs = factory.GetAvailableConditions(null);
                foreach (SequenceItemDescription itemDesc in itemDescs)
                {
                    if (itemDesc.Id == sequenceItemId)
                    {
                        return itemDesc;
                    }
                }
            }

            return null;
        }
        #endregion

        #region Registration methods
        /// <summary>
        /// Registers an action factory, that can create actions and/or
        /// <see cref="IActionExecutor">action executors</see>.
        /// </summary>
        /// <param name="factory">The factory to be registered.</param>
        /// <exception cref="ArgumentNullException">Thrown when factory is null.</exception>
        /// <exception cref="ArgumentException">Thrown when factory implements neither
        /// <see cref="ISequenceActionFactory"/> nor <see cref="IActionExecutorFactory"/>.</exception>
        public static void RegisterActionFactory(object factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");

            // One object may implement both interfaces and is then added to both lists.
            ISequenceActionFactory actionFactory = factory as ISequenceActionFactory;
            IActionExecutorFactory actionExecutorFactory = factory as IActionExecutorFactory;
            if (actionFactory == null && actionExecutorFactory == null)
                throw new ArgumentException("The provided factory must be either a ISequenceActionFactory or an IActionExecutorFactory", "factory");
           
            // Contains uses the factory's Equals, so registering the same instance twice is a
            // no-op and keeps its original position.
            if(actionFactory != null && !m_actionFactories.Contains(actionFactory))
                m_actionFactories.Add(actionFactory);

            if (actionExecutorFactory != null && !m_actionExecutorFactories.Contains(actionExecutorFactory))
                m_actionExecutorFactories.Add(actionExecutorFactory);
        }

        /// <summary>
        /// Registers a condition factory, that can create conditions and/or
        /// <see cref="ISequenceConditionEvaluator">condition evaluators</see>.
        /// </summary>
        /// <param name="factory">The factory to be registered.</param>
        /// <exception cref="ArgumentNullException">Thrown when factory is null.</exception>
        /// <exception cref="ArgumentException">Thrown when factory implements neither
        /// <see cref="ISequenceConditionFactory"/> nor <see cref="IConditionEvaluatorFactory"/>.</exception>
        public static void RegisterConditionFactory(object factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");

            ISequenceConditionFactory conditionFactory = factory as ISequenceConditionFactory;
            IConditionEvaluatorFactory conditionEvaluatorFactory = factory as IConditionEvaluatorFactory;
            if (conditionFactory == null && conditionEvaluatorFactory == null)
                throw new ArgumentException("The provided factory must be either a ISequenceConditionFactory or an IConditionEvaluatorFactory", "factory");

            // The delay factory added in the static constructor is ignored here if registered
            // again.
            if (conditionFactory != null && !m_conditionFactories.Contains(conditionFactory))
                m_conditionFactories.Add(conditionFactory);

            if (conditionEvaluatorFactory != null && !m_conditionEvaluatorFactories.Contains(conditionEvaluatorFactory))
                m_conditionEvaluatorFactories.Add(conditionEvaluatorFactory);
        }

        /// <summary>
        /// Registers a sequence executor factory.
        /// </summary>
        /// <param name="executorFactory">The executor factory.</param>
        /// <exception cref="ArgumentNullException">Thrown if executorFactory is null</exception>    
        public static void RegisterSequenceExecutorFactory(ISequenceExecutorFactory executorFactory)
        {
            if (executorFactory == null)
                throw new ArgumentNullException("executorFactory");

            if (!m_sequenceExecutorFactories.Contains(executorFactory))
            {
                m_sequenceExecutorFactories.Add(executorFactory);
            }
        }
        #endregion
    }
}
