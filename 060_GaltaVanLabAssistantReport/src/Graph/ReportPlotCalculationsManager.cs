/*
 * Keeps a process-wide list of plot calculators and turns it into the report's calculation command
 * set. Calculators are registered by type and created through their parameterless constructor.
 * InitCommands runs once: it groups them by Category, orders each group and then the groups by
 * Priority, and emits either one command for a single-member group or a sub-set whose default is
 * the member with the lowest priority. ModeWasSelected later records the used command in its
 * category's sub-set. Registration has to happen before InitCommands.
 */
using System;
using System.Collections;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Core; 

namespace  GaltaVan.LabAssistant.Report.Graph
{
    ///<summary>
    /// Manages the caluclation modes.
    /// </summary>
    public class ReportPlotCalculationsManager
    {
        class CalculatorComparer : IComparer
        {

            public int Compare(object x, object y)
            {
                // Orders by ascending priority, so 301 comes before 302.
                return ((IReportPlotCalculator)x).Priority.CompareTo(
                    ((IReportPlotCalculator)y).Priority);
            }
        }

        private static CommandSet plotCommands;
        private static ArrayList calculators = new ArrayList();

        public static IReportPlotCalculator[] GetCalculators()
        {
            IReportPlotCalculator[] calcs = new IReportPlotCalculator[calculators.Count];
            // Returns a new array, so callers cannot change the registered list through it.
            calculators.CopyTo(calcs);
            return calcs;
        }

        /// <summary>
        /// Any failure is rethrown as ArgumentException. This covers a type with no public
        /// parameterless constructor, where GetConstructor returns null and Invoke then fails, and
        /// a type that does not implement the interface. Duplicates are not checked, so registering
        /// a type twice adds two instances.
        /// </summary>
        public static void RegisterCalculator(Type plotCalculatorClass)
        {
            try
            {
                IReportPlotCalculator calculator = (IReportPlotCalculator)plotCalculatorClass.GetConstructor(
                    new Type[0]).Invoke(null);
                calculators.Add(calculator);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Failed to create an instance of the supplied class", e);
            }
        }


        public static void InitCommands()
        {
            // Builds only once, so calculators registered after the first call never get commands.
            if (plotCommands != null)
                return;

            IReportPlotCalculator[] allCalcs = GetCalculators();

            StaticCommandSet pcCommands = new StaticCommandSet("reportPlotCalculations");

            Hashtable byCategory = new Hashtable();

            for (int i = 0; i < allCalcs.Length; i++)
            {
                IReportPlotCalculator calc = allCalcs[i];

                ArrayList cat = (ArrayList)byCategory[calc.Category];
                if (cat == null)
                {
                    cat = new ArrayList();
                }
                cat.Add(calc);
                byCategory[calc.Category] = cat;
            }

            ArrayList[] categories = new ArrayList[byCategory.Count];

            // Hashtable order is arbitrary; the sort below fixes the group order.
            byCategory.Values.CopyTo(categories, 0);

            IReportPlotCalculator[] first = new IReportPlotCalculator[categories.Length];

            for (int i = 0; i < categories.Length; i++)
            {
                categories[i].Sort(new CalculatorComparer());
                first[i] = (IReportPlotCalculator)categories[i][0];
            }

            // Sorts the groups together with their first members. For example, groups headed by
            // priorities 302 and 150 end up with the 150 group first.
            Array.Sort(first, categories, new CalculatorComparer());

            // One counter runs across all groups, so command ids stay unique:
            // reportPlotCalculation_0, reportPlotCalculation_1 and so on.
            int id = 0;
            foreach (ArrayList cat in categories)
            {
                if (cat.Count == 1)
                {
                    IReportPlotCalculator calc = (IReportPlotCalculator)cat[0];
                    ReportPlotCalculationsCommand cmd = 
                        new ReportPlotCalculationsCommand("reportPlotCalculation_" + id++, calc);

                    pcCommands.add(new CommandData(cmd.getId(), calc.Name, null, null, 
                        calc.ToolImage, null));
                }
                else
                {
                    IReportPlotCalculator calc = (IReportPlotCalculator)cat[0];
                    // Named after the category so that ModeWasSelected can look it up by the same
                    // name.
                    AutoDefaultCommandSet set = new AutoDefaultCommandSet("reportPlotCalculation_" +
                        calc.Category);

                    for (int i = 0; i < cat.Count; i++)
                    {
                        calc = (IReportPlotCalculator)cat[i];
                        ReportPlotCalculationsCommand cmd = 
                            new ReportPlotCalculationsCommand("reportPlotCalculation_" + id++, calc);

                        // The last argument makes the first calculator, the one with the lowest
                        // priority, the default of the set.
                        set.add(new CommandData(cmd.getId(), calc.Name, null, null, 
                            calc.ToolImage, null, i == 0));
                    }

                    pcCommands.add(new CommandData(set.getId(), null, null, null, 
                        null, null));
                }
            }

            // Assigned only at the end, so if building throws, plotCommands stays null and a later
            // call tries again.
            plotCommands = pcCommands; 
        }

        internal static void ModeWasSelected(string category, GaltaVan.UI.IUIMode mode, UICommand cmd)
        {
            // Single-calculator categories have no such set. The as cast turns any other command
            // type into null, so nothing is recorded for them.
            AutoDefaultCommandSet wantedCmds = UICommandManager.getCommand("reportPlotCalculation_" + category) as
                AutoDefaultCommandSet;
            if (wantedCmds != null)
            {
                wantedCmds.SetLastUsed(cmd);
            }
        }
    }
}
