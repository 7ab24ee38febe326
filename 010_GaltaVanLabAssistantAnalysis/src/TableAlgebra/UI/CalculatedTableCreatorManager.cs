/*
 * Keeps one shared list of named creators for calculated tables. Each static Register overload
 * adapts one of four creator kinds (a raw TableCreationInitializer, an ITableCreator, a column
 * processor or a column-pair processor) into a TableCreationInitializer delegate and stores it
 * with its name and description; names must be unique. Invoking the delegate yields the first
 * ICreationPhase: a blank creator goes straight to a PropertiesAdjustPhase, while processor
 * creators return themselves as a source phase whose Process call produces it. The edit mask
 * travels with the table in CreatedTable.
 */
using System;
using System.Collections.Generic;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
    internal class CalculatedTableCreatorManager
    {
        /// <summary>
        /// Every static Register method writes into this one instance.
        /// </summary>
        internal static CalculatedTableCreatorManager Instance = new CalculatedTableCreatorManager();

        /// <summary>
        /// Immutable record of one registration as listed to callers.
        /// </summary>
        internal class RegisteredCreator
        {
            private readonly string m_name;
            private readonly string m_description;
            private readonly TableCreationInitializer m_creationInitializer;

            internal RegisteredCreator(string name, string description,
                    TableCreationInitializer creationInitializer)
            {
                m_name = name;
                m_description = description;
                m_creationInitializer = creationInitializer;
            }
            public string Name { get { return m_name; } }
            public string Description { get { return m_description; } }
            public TableCreationInitializer CreationInitializer { get { return m_creationInitializer; } }
        }

        /// <summary>
        /// Kept in registration order.
        /// </summary>
        private List<RegisteredCreator> m_reggedCreators = new List<RegisteredCreator>();

        /// <summary>
        /// Linear scan using ordinal, case-sensitive string equality, so "Sum" and "sum" may both
        /// be registered; a duplicate throws InvalidOperationException before anything is added.
        /// </summary>
        private void CheckName(string name)
        {
            for (int i = 0; i < m_reggedCreators.Count; i++)
            {
                if (m_reggedCreators[i].Name == name)
                {
                    throw new InvalidOperationException("A creator with the given name has already been registered");
                }
            }
        }

        private void DoRegister(string name, string description,
                TableCreationInitializer creationInitializer)
        {
            CheckName(name);
            RegisteredCreator regged = new RegisteredCreator(name, description,
                creationInitializer);
            m_reggedCreators.Add(regged);
        }

        /// <summary>
        /// The stored delegate is bound to the BlankImpl, which keeps the creator and mask alive
        /// for later invocations.
        /// </summary>
        private void DoRegister(string name, string description,
                ColumnInfoEditFlags propertyEditMask,
                ITableCreator tableCreator)
        {
            CheckName(name);
            
            BlankImpl impl = new BlankImpl(tableCreator, propertyEditMask);

            RegisteredCreator regged = new RegisteredCreator(name, description,
                impl.Initializer);
            m_reggedCreators.Add(regged);
        }

        /// <summary>
        /// The stored delegate points at the impl itself, which later serves as the source phase.
        /// </summary>
        private void DoRegister(string name, string description,
                ColumnInfoEditFlags propertyEditMask, ITableColumnProcessor processor)
        {
            CheckName(name);

            TableColumnSourceImpl impl = new TableColumnSourceImpl(processor, propertyEditMask);

            RegisteredCreator regged = new RegisteredCreator(name, description,
                impl.Initializer);
            m_reggedCreators.Add(regged);
        }

        private void DoRegister(string name, string description,
                ColumnInfoEditFlags propertyEditMask, ITableColumnPairProcessor processor)
        {
            CheckName(name);

            TableColumnPairSourceImpl impl = new TableColumnPairSourceImpl(processor, propertyEditMask);

            RegisteredCreator regged = new RegisteredCreator(name, description,
                impl.Initializer);
            m_reggedCreators.Add(regged);
        }

        /// <summary>
        /// Public overloads put the name after the creator, and those without a mask default to
        /// ColumnInfoEditFlags.All.
        /// </summary>
        public static void Register(TableCreationInitializer creationInitializer,
                string name, string description)
        {
            Instance.DoRegister(name, description, creationInitializer);
        }

        public static void Register(ITableCreator tableCreator, string name, string description,
                    ColumnInfoEditFlags propertyEditMask)
        {
            Instance.DoRegister(name, description, propertyEditMask, tableCreator);
        }

        public static void Register(ITableCreator tableCreator, string name, string description)
        {
            Register(tableCreator, name, description, ColumnInfoEditFlags.All);
        }

        public static void Register(ITableColumnProcessor creator, string name, string description,
                    ColumnInfoEditFlags propertyEditMask)
        {
            Instance.DoRegister(name, description, propertyEditMask, creator);
        }

        public static void Register(ITableColumnProcessor creator, string name, string description)
        {
            Register(creator, name, description, ColumnInfoEditFlags.All);
        }

        public static void Register(ITableColumnPairProcessor creator, string name, string description,
                    ColumnInfoEditFlags propertyEditMask)
        {
            Instance.DoRegister(name, description, propertyEditMask, creator);
        }

        public static void Register(ITableColumnPairProcessor creator, string name, string description)
        {
            Register(creator, name, description, ColumnInfoEditFlags.All);
        }

        /// <summary>
        /// Returns a new array each call, so callers cannot change the registered list through it.
        /// </summary>
        internal RegisteredCreator[] RegisteredCreators { get { return m_reggedCreators.ToArray(); } }

        #region --- CreationInitializer implementations --------------------
        /// <summary>
        /// Exposes the protected Initialize as a TableCreationInitializer; each get of Initializer
        /// creates a new delegate bound to this instance.
        /// </summary>
        private abstract class CreationInitializerImpl
        {
            protected abstract ICreationPhase Initialize();
            internal TableCreationInitializer Initializer
            {
                get { return Initialize; }
            }
        }

        private class BlankImpl : CreationInitializerImpl
        {
            private ITableCreator m_tableCreator;
            private ColumnInfoEditFlags m_propertyEditMask;
            internal BlankImpl(ITableCreator tableCreator, ColumnInfoEditFlags propertyEditMask)
            {
                m_tableCreator = tableCreator;
                m_propertyEditMask = propertyEditMask;
            }
            /// <summary>
            /// Calls Create on every invocation, so each creation gets a new table.
            /// </summary>
            protected override ICreationPhase Initialize()
            {
                TableValue table = m_tableCreator.Create();
                CreatedTable result = new CreatedTable(table, m_propertyEditMask);
                return new PropertiesAdjustPhase(result);
            }
        }

        private class TableColumnSourceImpl : CreationInitializerImpl, ITableColumnSourcePhase
        {
            private ITableColumnProcessor m_processor;
            private ColumnInfoEditFlags m_propertyEditMask;
            internal TableColumnSourceImpl(ITableColumnProcessor processor,
                ColumnInfoEditFlags propertyEditMask)
            {
                m_processor = processor;
                m_propertyEditMask = propertyEditMask;
            }
            /// <summary>
            /// Returns itself as the phase, so the caller must then call Process with a TableSource
            /// to obtain the table.
            /// </summary>
            protected override ICreationPhase Initialize()
            {
                return this;
            }

            public ICreationPhase Process(TableSource source)
            {
                TableValue table = m_processor.Process(source);
                CreatedTable result = new CreatedTable(table, m_propertyEditMask);
                return new PropertiesAdjustPhase(result);
            }
        }

        private class TableColumnPairSourceImpl : CreationInitializerImpl, ITableColumnPairSourcePhase
        {
            private ITableColumnPairProcessor m_processor;
            private ColumnInfoEditFlags m_propertyEditMask;
            internal TableColumnPairSourceImpl(ITableColumnPairProcessor processor,
                ColumnInfoEditFlags propertyEditMask)
            {
                m_processor = processor;
                m_propertyEditMask = propertyEditMask;
            }
            /// <summary>
            /// Same pattern as the single-source case, but Process takes a TableSourcePair.
            /// </summary>
            protected override ICreationPhase Initialize()
            {
                return this;
            }

            public ICreationPhase Process(TableSourcePair source)
            {
                TableValue table = m_processor.Process(source);
                CreatedTable result = new CreatedTable(table, m_propertyEditMask);
                return new PropertiesAdjustPhase(result);
            }
        }
        #endregion
    }
    /// <summary>
    /// Represents a <see cref="TableValue"/> that has been created.
    /// </summary>
    public class CreatedTable
    {
        public readonly TableValue Table;
        /// <summary>
        /// Property column edit mask (controls which properties can be changed).
        /// </summary>
        public readonly ColumnInfoEditFlags PropertyEditMask;
        
        public CreatedTable(TableValue table, ColumnInfoEditFlags propertyEditMask)
        {
            Table = table;
            PropertyEditMask = propertyEditMask;
        }
    }
    
    /// <inheritdoc />
    public class PropertiesAdjustPhase : ICreationPhase
    {
        /// <summary>
        /// Final phase value, carrying the new table together with its edit mask.
        /// </summary>
        public readonly CreatedTable CreatedTable;
        
        public PropertiesAdjustPhase(CreatedTable createdTable)
        {
            this.CreatedTable = createdTable;
        }
    }

}
