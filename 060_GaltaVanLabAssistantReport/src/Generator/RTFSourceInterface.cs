namespace GaltaVan.LabAssistant.Report.Generator
{
	using System;
	using System.Text;
	using GaltaVan.DataSets;

	public class RTFSourceInterface : ElementSourceInterface 
	{
		internal RTFSourceInterface(ReportGenerator generator, string sourceName)
			:base (generator, sourceName)
		{
		}

		public RTFInterface print() 
		{
			pasteLayoutObject();
			RTFInterface rtfInterface = generator.getRTFInterface(sourceName);
			return rtfInterface;
		}

		public RTFInterface print(string rtf) 
		{
			RTFInterface rtfInterface = print();
			rtfInterface.setRTF(rtf);
			return rtfInterface;
		}

		public static string StripComments(string rtfFormatString) 
		{
			// This method removes the comments from the RTF, /* ... */, so that only the actual
			// RTF will go into the layout.

			StringBuilder resultBuilder = new StringBuilder();

			int i = 0;
			while(i < rtfFormatString.Length) 
			{
				// Find comment beginning "/*":
				int commentBegins = rtfFormatString.IndexOf(@"/*", i);
				if(commentBegins < 0) 
				{
					// Last substring: copy the rest of the string:
					resultBuilder.Append(rtfFormatString.Substring(i));
					break;
				}
				
				// Copy the part that ends here:
				resultBuilder.Append(rtfFormatString.Substring(i, commentBegins - i));
				
				// The new character loop index is the beginning of the comment:
				i = commentBegins;
				
				int commentEnds = rtfFormatString.IndexOf(@"*/", commentBegins);
				if(commentEnds < 0) 
				{
					// Last substring: copy the rest of the string:
					resultBuilder.Append(rtfFormatString.Substring(i));
					break;
				}
				
				// Continue after the comment ends:
				i = commentEnds + 2;
			}

			return resultBuilder.ToString();
		}

		public static string FormatRTF(string rtfFormatString, params object[] data) 
		{
			StringBuilder resultBuilder = new StringBuilder();

			int i = 0;
			while(i < rtfFormatString.Length) {
				// Placeholders look like \{0\}, with backslashes, so the literal braces of RTF
				// groups are not taken as placeholders.
				int prefixIndex = rtfFormatString.IndexOf(@"\{", i);
				if(prefixIndex < 0) 
				{
					// Last substring: copy the rest of the string:
					resultBuilder.Append(rtfFormatString.Substring(i));
					break;
				}
				
				// Copy the part that ends here:
				resultBuilder.Append(rtfFormatString.Substring(i, prefixIndex - i));

				// Copy the part of the String that is the index of the parameter, i.e. xxx in \{xxx\}.
				// At the same time, convert the stringified integer to the corresponding integer.
				i = prefixIndex;
				int j = i + 2;
				int indexParam = 0;
				for(; j < rtfFormatString.Length; j++) 
				{
					char ch = rtfFormatString[j];

					if('0' > ch || ch > '9')
						break;
					
					int num = ch - '0';
					// The digits are read as a decimal number, e.g. "12" gives 1*10+2 = 12; a very
					// long digit run can overflow into a negative value, which the range check
					// then rejects.
					indexParam = indexParam * 10 + num;
				}

				// Verify that the string includes the suffix, i.e. j..j+2 must equal "\}"
				if(j > i + 2 && j + 2 <= rtfFormatString.Length && rtfFormatString.Substring(j, 2) == @"\}") 
				{
					// Check for error conditions:
					int i2 = indexParam;
					if(i2 < 0 || i2 >= data.Length)
						throw new ArgumentOutOfRangeException(
							"Parameter {0} not provided for format string \"{1}\".", 
							i2, rtfFormatString);

					object param = data[i2];
					if(param == null) 
						resultBuilder.Append("null");
					else 
						resultBuilder.Append(param.ToString());

					i = j + 2;
				}

				// Copying only "\{" and moving past it keeps the loop advancing, so any digits
				// that follow are copied as ordinary text on the next pass.
				if(i == prefixIndex) 
				{
					// Not a placeholder: copy the \{ part unchanged:
					resultBuilder.Append(rtfFormatString.Substring(i, 2));
					i = prefixIndex + 2;
				}
			}
			return resultBuilder.ToString();
		}

		public RTFInterface print(object[] data) 
		{
			RTFInterface rtfInterface = print();
			string rtfLabel = rtfInterface.getLabel();

			if(rtfLabel != null) 
			{
				// Comments are removed before formatting, so placeholders inside comments are
				// never filled in and never checked.
				string rawRTFLabel = StripComments(rtfLabel);

				string rtf = FormatRTF(rawRTFLabel, data);
				rtfInterface.setRTF(rtf);
			}

			return rtfInterface;
		}
	}
}
