/*
 * Maps an evaluator id to an editor for a table, either by creating a registered control type or
 * by passing the request on to a registered sub-factory. Registrations fill two dictionaries keyed
 * by the same id. CreateEditor asks TableCalculator for the table's evaluator id and then looks
 * that id up in both dictionaries. As an IPropertiesEditorFactory itself, this manager can be
 * registered as a sub-factory of another manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GaltaVan;
using GaltaVan.DataSets;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI {
    internal class PropEditorFactoryManager : IPropertiesEditorFactory {

        private Dictionary<string, Type> m_registeredTypes = new Dictionary<string, Type>();
        private Dictionary<string, IPropertiesEditorFactory> m_registeredFactories =
            new Dictionary<string, IPropertiesEditorFactory>();

        /// <summary>
        /// Shared instance, so editors registered through it are visible to every caller that
        /// resolves editors through Instance.
        /// </summary>
        internal static readonly PropEditorFactoryManager Instance = new PropEditorFactoryManager();

        public void RegisterEditor(string keyEvaluator, Type typeEditor) {
            if(m_registeredFactories.ContainsKey(keyEvaluator)) {
                throw new InvalidOperationException("An editor for the given key has already been registered");
            }
            // Both type checks run before the Add, so a rejected type leaves no entry behind for
            // that key.
            if(!typeof(ITableCalculatorEvaluatorInterface).IsAssignableFrom(typeEditor)) {
                throw new ArgumentException("The editor must implement ITableCalculatorEvaluatorInterface");
            }
            if(!typeof(Control).IsAssignableFrom(typeEditor)) {
                throw new ArgumentException("The editor must implement Control");
            }
            m_registeredTypes.Add(keyEvaluator, typeEditor);
        }

        public void RegisterEditor(string keyEvaluator, IPropertiesEditorFactory subFactory) {
            if(m_registeredFactories.ContainsKey(keyEvaluator)) {
                throw new InvalidOperationException("An editor for the given key has already been registered");
            }
            m_registeredFactories.Add(keyEvaluator, subFactory);
        }

        private ITableCalculatorEvaluatorInterface CreateInstance(Type type, 
                                                                  TableValue table, bool applicable) {
            // Looks up a public constructor taking exactly (TableValue, bool) in that order,
            // matching how CreateEditor passes the table and flag through.
            ConstructorInfo ctor = type.GetConstructor(new Type[] { typeof(TableValue), typeof(bool) });
            return (ITableCalculatorEvaluatorInterface)ctor.Invoke(new object[] { table, applicable });
        }

        #region IPropertiesEditorFactory Members

        public ITableCalculatorEvaluatorInterface CreateEditor(TableValue table, bool applicable) {
            string evalId = TableCalculator.GetIdEvaluator(table);
            // The type dictionary is searched first, so a key present in both dictionaries
            // resolves to the registered type.
            if(m_registeredTypes.ContainsKey(evalId)) {
                Type type = m_registeredTypes[evalId];
                return CreateInstance(type, table, applicable);
            }
            if(m_registeredFactories.ContainsKey(evalId)) {
                IPropertiesEditorFactory factory = m_registeredFactories[evalId];
                return factory.CreateEditor(table, applicable);
            }
            // Callers receive null when the table's evaluator id has no registration.
            return null;
        }

        #endregion
    }
}
