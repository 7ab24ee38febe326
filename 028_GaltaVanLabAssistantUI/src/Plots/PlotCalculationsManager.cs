/*
 * Holds a static registry of plot calculators, each created by reflection from a type.
 * InitCommands builds one command set from the registry, once. It groups calculators by Category,
 * sorts each group by Priority and orders the groups by their first member. A one-member group
 * becomes a plain command, and a larger group becomes a nested AutoDefaultCommandSet named after
 * its category. ModeWasSelected later finds that nested set by the same name to record the last
 * command used. Calculators registered after InitCommands has run are not included.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// PlotCalculationsManager contains and initializes the available
	/// plot calculations.
	/// </summary>
	public class PlotCalculationsManager
	{
		/// <summary>
		/// The registered plot calculators
		/// </summary>
		static ArrayList	calculators = new ArrayList();

		/// <summary>
		/// All plot calculator commands
		/// </summary>
		static CommandSet		plotCommands;

		/// <summary>
		/// Returns a copy, so callers cannot change the registry through the array.
		/// </summary>
		public static IPlotCalculator[] GetCalculators()
		{
			IPlotCalculator[] result = new IPlotCalculator[calculators.Count];
			calculators.CopyTo(result);
			return result;
		}

		public static void RegisterCalculator(Type plotCalculatorClass)
		{
			try
			{
				// The type needs a public parameterless constructor, and the instance must
				// implement IPlotCalculator. A missing constructor, a failing constructor or a
				// failed cast is rethrown as ArgumentException carrying the cause.
				IPlotCalculator calc = (IPlotCalculator) plotCalculatorClass.GetConstructor(Type.EmptyTypes).
					Invoke(null);
				calculators.Add(calc);
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Failed to create an instance of the supplied class", ex);
			}
		}

		/// <summary>
		/// Initialized the plot calculator commands
		/// </summary>
		public static void InitCommands()
		{
			// Once the set has been built, later calls return at once.
			if (plotCommands != null) return;

			IPlotCalculator[] calculators = GetCalculators();

			StaticCommandSet plotCommandSet = 
				new StaticCommandSet("plotCalculations");

			Hashtable hashTable = new Hashtable();

			for (int i = 0; i < calculators.Length; i++)
			{
				IPlotCalculator calc = calculators[i];

				// Groups calculators by category. For example, A (category X, priority 2), B (X,
				// 1) and C (Y, 0) give X: [A, B] and Y: [C].
				ArrayList arrayList = (ArrayList) hashTable[calc.Category];
				if (arrayList == null)
				{
					arrayList = new ArrayList();
				}
				arrayList.Add(calc);
				hashTable[calc.Category] = arrayList;
			}

			ArrayList[] categories = new ArrayList[hashTable.Count];
			hashTable.Values.CopyTo(categories, 0);

			IPlotCalculator[] heads = new IPlotCalculator[categories.Length];
			for (int i = 0; i < categories.Length; i++)
			{
				// After sorting, X becomes [B, A], so the heads are [B, C]. Array.Sort then
				// reorders the categories in step with their heads, putting Y (head priority 0)
				// before X.
				categories[i].Sort(new CalculatorComparer());
				heads[i] = (IPlotCalculator) categories[i][0];
			}

			Array.Sort(heads, categories, new CalculatorComparer());

			// The counter runs across all groups, so every command id is unique. In the example, C
			// gets plotCalculation_0, B gets _1 and A gets _2.
			int commandIndex = 0;
			foreach (ArrayList list in categories)
			{
				if (list.Count == 1)
				{
					IPlotCalculator calc = (IPlotCalculator) list[0];
					UICommand command = new PlotCalculationsCommand
						("plotCalculation_" + (commandIndex++), calc);
					plotCommandSet.add(new CommandData
						(command.getId(), calc.Name, null, null, calc.ToolImage, null));
				}
				else
				{
					IPlotCalculator head = (IPlotCalculator) list[0];
					AutoDefaultCommandSet subSet = 
						new AutoDefaultCommandSet("plotCalculation_" + head.Category);

					for (int i = 0; i < list.Count; i++)
					{
						head = (IPlotCalculator) list[i];
						UICommand command = new PlotCalculationsCommand
							("plotCalculation_" +
							(commandIndex++), head);

						// The trailing flag is true only for the first calculator in the group,
						// which is the one with the lowest priority.
						subSet.add(new CommandData
							(command.getId(), head.Name, null, null, head.ToolImage,
							null, i == 0));
					}

					// The top-level set gets only the nested set's id, with no name or image of
					// its own.
					plotCommandSet.add(new CommandData
						(subSet.getId(), null, null, null, null, null));
				}
			}

			plotCommands = plotCommandSet;
		}

		class CalculatorComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				// Sorts by ascending Priority. The sorts used are not stable, so calculators with
				// equal priority have no fixed order.
				return ((IPlotCalculator) x).Priority.CompareTo(((IPlotCalculator) y).Priority);
			}
		}

		internal static void ModeWasSelected(string category, IUIMode mode, UICommand cmd)
		{
			// The as-cast gives null when no command has that id or when it is not a nested set,
			// and in that case nothing is recorded.
			AutoDefaultCommandSet modeCommands = 
				UICommandManager.getCommand("plotCalculation_" + category) 
				as AutoDefaultCommandSet;
			if (modeCommands != null)
			{
				modeCommands.SetLastUsed(cmd);
			}
		}
	}
}
