/*
 * Builds one delimited text line by appending column values, each passed through an escaping step
 * that either leaves the value untouched or turns separators, tabs and line breaks into tags such
 * as <comma>. While escaping, it tracks which stretches lie inside double quotes. The instance
 * flags SpellOutQuotedQuotes and SpellOutQuotedSeparators steer that escaping, and Separator
 * chooses the text written between columns. Static helpers do the same escaping for callers
 * without a builder. CSVSeparator wraps the separator string and can take it from the current
 * culture's list separator.
 */
using System;
using System.Text;
using System.Globalization;

namespace GaltaVan.LabAssistant.Util {
   public class CSVLineBuilder {

      #region general functions
      /// <summary>
      /// Wraps text in double quotes and turns each inner quote into &lt;quote&gt; or a doubled
      /// quote. For example, a"b gives "a&lt;quote&gt;b" or "a""b", and null gives an empty quoted
      /// pair.
      /// </summary>
      public static string EncodeQuote(string quote, bool spellOutQuotedQuotes) {
         if (quote == null)
            return "\"\"";

         if (quote.IndexOf('\"') < 0)
            return '\"' + quote + '\"';

         StringBuilder result = new StringBuilder();
         result.Append('\"');
         for (int i=0; i<quote.Length; i++) {
            char current = quote[i];
            if (current == '\"') {
               if (spellOutQuotedQuotes) {
                  result.Append("<quote>");
               } else {
                  result.Append("\"\"");
               } 
            } else {
               result.Append(current);
            }
         }
         result.Append('\"');
         return result.ToString();
      }


      private static readonly char[] LineBreakerChars =
         new char[] { '\r','\n' };

      /// <summary>
      /// A value containing none of these characters is returned as is, so a semicolon alone does
      /// not trigger escaping.
      /// </summary>
      private static readonly char[] TroubleMakerChars =
         new char[] { '\r',
                      '\n',
                      ',',
                      '\"', // allowed in values, but complicates parsing
                      '\t' };

      /// <summary>
      /// Walks the value once, toggling inQuotes at each quote. Outside quotes, or everywhere when
      /// spellOutQuotedSeparators is set, separators and line breaks become tags. Quote characters
      /// themselves are always copied. With both flags off, a,"b,c" gives a&lt;comma&gt;"b,c".
      /// </summary>
      private static string EncodeValue(string str, bool spellOutQuotedQuotes,
                                        bool spellOutQuotedSeparators) {
         if (str.IndexOfAny(TroubleMakerChars) < 0)
            return str;

         StringBuilder result = new StringBuilder();
         bool inQuotes = false;
         int i = 0;
         while (i < str.Length) {
            char current = str[i++];
            if (current == '\"') {
               // a bit more complicated than I first thought
               // 2 consecutive quotes always stands for a quote
               //    unless they are enumerated @ ""<quote>"" (checked below)
               // SOFQ disables seeing a single quote to toggle the mode
               if (spellOutQuotedQuotes) {
                  inQuotes = !inQuotes;
               } else {
                  // Inside quotes, a doubled quote is copied as both characters and skipped past,
                  // so it does not end the quoted stretch.
                  if (inQuotes && i < str.Length && str[i] == '\"') { // 2 quotes - just a quote
                     result.Append(current);
                     result.Append(str[i++]);
                     continue;
                  }
                  inQuotes = !inQuotes; // single quote - seen only unless SOFQ
               }
            }
            if (!inQuotes || spellOutQuotedSeparators) { // cannot parse CSV by me otherwise, neither by M$
               if (current == ',') {
                  result.Append("<comma>");
                  continue;
               } else if (current == ';') {
                  result.Append("<semicolon>");
                  continue;
               } else if (current == '\t') {
                  result.Append("<tab>");
                  continue;
               } else if (current == '\r') {
                  result.Append("<cr>");
                  continue;
               } else if (current == '\n') {
                  result.Append("<lf>");
                  continue;
               }
            }
            result.Append(current);
         }

         // this recreates ""<quote/(space)>""
         if (inQuotes)
            result.Append('\"');
         return result.ToString();
      }

      private string EncodeValue(string str) {
         return EncodeValue(str, spellOutQuotedQuotes, spellOutQuotedSeparators);
      }

      /// <summary>
      /// Quotes the text first, so EncodeValue starts inside a quoted stretch and keeps separators
      /// as they are unless spellOutQuotedSeparators is set.
      /// </summary>
      public static string EncodeAndSanitizeQuote(string quote,
                                                  bool spellOutQuotedQuotes,
                                                  bool spellOutQuotedSeparators) {
         string intermediate = EncodeQuote(quote, spellOutQuotedQuotes);
         string result = EncodeValue(intermediate, spellOutQuotedQuotes,
                                     spellOutQuotedSeparators);
         return result;
      }
      #endregion


      #region prefs
      private bool spellOutQuotedSeparators;
      public bool SpellOutQuotedSeparators
      {
         get { return spellOutQuotedSeparators; }
         set { spellOutQuotedSeparators = value; }
      }

      private bool spellOutQuotedQuotes;
      public bool SpellOutQuotedQuotes
                                   {
         get { return spellOutQuotedQuotes; }
         set { spellOutQuotedQuotes = value; }
                                   }

      private CSVSeparator separator;
      public CSVSeparator Separator
      {
         get { return separator; }
         // The cached string is what Append writes between columns, and setting Separator is the
         // only thing that changes it.
         set { separator = value; strRepSeparator = separator.StringRep; }
      }
      #endregion


      public CSVLineBuilder() {
         // Goes through the property rather than the field, so strRepSeparator is filled before
         // the first Append.
         Separator = CSVSeparator.Comma;
      }

      #region Appending
      private StringBuilder strBuilder = new StringBuilder();
      bool firstOnLine = true;
      private string strRepSeparator;

      /// <summary>
      /// Writes the separator before every value except the first. firstOnLine is never reset, so
      /// one builder yields one line.
      /// </summary>
      public void Append(string columnValue) {
         string escaped = EncodeValue(columnValue);
         if (!this.firstOnLine) {
            strBuilder.Append(strRepSeparator);
         }
         strBuilder.Append(escaped);
         firstOnLine = false;
      }

      public override string ToString() {
         return strBuilder.ToString();
      }
   }
      #endregion


   public struct CSVSeparator {

      #region General public views & constants
      public readonly string StringRep;
      
      
      
      public CSVSeparator(char ch)
      {
         this.StringRep = ch.ToString();
      }

      public CSVSeparator(string strRep)
      {
         this.StringRep = strRep;
      }

      /// <summary>
      /// Maps "," and "\t" to the shared Comma and Tab values and wraps any other list separator
      /// string as given.
      /// </summary>
      public static CSVSeparator CurrentCultureInfoListSeparator
      {
         get {
            string listSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            switch(listSeparator)
            {
               case ",": 
                  return Comma;
               case "\t":
                  return Tab;
            }
            return new CSVSeparator(listSeparator);
         }
      }
      public static CSVSeparator Comma = new CSVSeparator(',');
      public static CSVSeparator Tab = new CSVSeparator('\t');
      #endregion
   }
}
