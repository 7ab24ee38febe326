/*
 * Keeps one shared list of results analysers, each built by reflection from its type, and hands
 * callers a fresh array copy so they cannot change the list itself.
 */
using System;
using System.Collections;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis
{
	public sealed class AnalysisManager
	{
		static ArrayList resultsAnalysers = new ArrayList ();

		public static IResultsAnalyser[] getResultsAnalyser ()
		{
			IResultsAnalyser[] resultsAnalysers2 = new IResultsAnalyser[resultsAnalysers.Count];
			resultsAnalysers.CopyTo (resultsAnalysers2);

			return resultsAnalysers2;
		}

		public static void addAnalyser (Type analyserClass)
		{
			try
			{
				// The type needs a public parameterless constructor and must implement
				// IResultsAnalyser; otherwise an exception is raised here or by the cast, passed
				// to Unexpected.exception, and nothing is added.
				System.Reflection.ConstructorInfo ctorMethod = analyserClass.GetConstructor (new Type[] { });
				IResultsAnalyser analyser = (IResultsAnalyser) ctorMethod.Invoke (new object[] { });

				resultsAnalysers.Add (analyser);
			}
			catch (Exception ex)
			{
				Unexpected.exception (ex);
			}
		}
	}
}
