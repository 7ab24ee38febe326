using System;
using System.IO;
using System.Globalization;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// StatisticsExporter that writes results to file as text using ",".
	/// </summary>
	internal class StatisticsTextExporter : StatisticsExporter
	{
		internal StatisticsTextExporter(TextWriter textWriter, double timeOrigin) :
			base (timeOrigin)
		{
			this.textWriter = textWriter;
		}

		private TextWriter textWriter;

		private string separator = ",";
		/// <summary>
		/// The separator string to use between components.
		/// </summary>
		internal string Separator
		{
			get { return this.separator; }
			set { this.separator = value; }
		}

		private bool wrapStringsInQuotes = true;
		internal bool WrapStringsInQuotes
		{
			get { return wrapStringsInQuotes; }
			set { wrapStringsInQuotes = value; }
		}

		/// <summary>
		/// Invariant culture by default, so numbers always use "." and cannot clash with the ","
		/// separator.
		/// </summary>
		private CultureInfo m_cultureInfo = CultureInfo.InvariantCulture;
		/// <summary>
		/// Gets or sets the culture to use to format the double values.
		/// </summary>
		public CultureInfo CultureInfo
		{
			get { return m_cultureInfo; }
			set { m_cultureInfo = value; }
		}

		#region Output helper members

		private bool firstOnLine = true;

		/// <summary>
		/// Emits a string as is.
		/// </summary>
		protected virtual void Emit(string str)
		{
			// Emit separator if this is not the first value i.e. separate
			// the values.
			if (! firstOnLine ) 
				textWriter.Write(separator); 

			textWriter.Write(str);
			firstOnLine = false;
		}

		internal override string QuoteToString(string quote)
		{
			if (wrapStringsInQuotes)
				return CSVLineBuilder.EncodeAndSanitizeQuote (quote, false, false); 
			else
				return quote;
		}

		protected virtual void EmitQuote(string quote)
		{
			string strQuote = QuoteToString(quote);
			Emit(strQuote);
		}

		internal virtual string DoubleToString(double val)
		{
			// NaN becomes an empty field rather than the text "NaN".
			if ( ! Double.IsNaN (val) )
				return val.ToString(m_cultureInfo); 
			else
				return "";
		}

		protected virtual void EmitDouble( double val )
		{
			string strVal = DoubleToString(val);
			Emit(strVal);
		}

		protected virtual void EndLine()
		{
			textWriter.WriteLine(); // Next value should go on a new line.
			firstOnLine = true;
		}
		#endregion

		/// <summary>
		/// Outputs the column values as one line, separated by the separator.
		/// </summary>
		protected override void EmitColumns(object[] columnValues, bool bold)
		{
			// Resetting here keeps a separator from leading this line if an earlier line was left
			// unfinished.
			firstOnLine = true;
			for (int i = 0; i < columnValues.Length; i++) 
			{
				object o = columnValues[i];

				if (o is double)
				{
					// Emit the value.
					this.EmitDouble ( ( double ) o );
				}
				else if (o is string)
				{
					// Emit the value.
					this.Emit((string) o); 
				}
				else
				{
					// Any other value, including null, becomes an empty field so the column count
					// stays fixed.
					this.Emit("");
				}
			}

			EndLine();
		}
	}
}
