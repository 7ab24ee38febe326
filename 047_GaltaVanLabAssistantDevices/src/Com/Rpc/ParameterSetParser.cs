using System;
using GaltaVan.Util.Parser;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
    /// <summary>
    /// This class is a model how to implement a parser for special communication data i.e. parameters.
    /// It uses already implemented ParameterParsers to parse more complex input strings.
    /// </summary>
    internal class ParameterSetParser :ParameterParser
    {
        public const int BRACKET = 0;
        public const int CURLY_BRACKET = 1;

        /// <value>types in which the result array must be converted to
        ///</value>
		private String[] argumentTypes;

        /// <value>names of the parameters</value>
		private String[] argumentNames;

        /// <value>type of bracket for set of arguments: {} or ()</value>
		private int blockBoundsType;

        /// <value>initiator to open a parameter set : "{" or "("</value>
		private string initiator;

        /// <value>terminator to close a parameter set : "}" or ")"</value>
		private string terminator;

        /// <summary>
        /// Constructor: Sets all needed attributes to parse a parameter set
        /// </summary>
        /// <param name="argumentTypes">types of the parameters</param>
        /// <param name="argumentNames">names of the parameters</param>
		public ParameterSetParser(String[] argumentTypes,String[] argumentNames)
		{
			this.argumentTypes = argumentTypes;
			this.argumentNames = argumentNames;

			// blockBoundsType is never assigned, so it stays 0 and parentheses are always the
			// delimiters.
			switch (blockBoundsType)
			{
				case BRACKET:
					initiator = "(";
					terminator = ")";
					break;
				case CURLY_BRACKET:
					initiator = "{";
					terminator = "}";
					break;
			}
		}

        /// <summary>
        /// same as ParameterSetParser(String[] argumentTypes,String[] argumentNames) except
        /// that the names of the arguments are omitted.
        /// </summary>
        /// <param name="argumentTypes">types of the parameters</param>
		public ParameterSetParser(String[] argumentTypes)
			: this(argumentTypes,null)
		{
		}

        /// <summary>
        /// parses a parameter set. e.g. 
        /// (int jobType = 16, float depth = 10, File filepath = niceFile)
        /// </summary>
        /// <param name="input">source to read the parameter set from</param>
        /// <returns>object array containing the parameters. in this example:
        /// [Integer:16, Float:10, File:niceFile]</returns>
		public object parse(SourceInput input)
		{
			bool isFirstArg = true;     // just to simplify comma testing
			bool isNamedArgs = false;   // isNamedArgs = (all named args) || (all positional args)
			int positionalArgCounter = 0;
			int parsedArgCounter = 0;

			// now parse the Input and create a new object Array
			Object[] returnArray = new Object[argumentTypes.Length];

			// parse - must be written as form : ( x=5, y=7 )
			input.expect(initiator);

			while (true)
			{
				// if ')' then argument list is finished
				if (input.matchAndEat(terminator))
					break;

				// check for comma
				if(!isFirstArg)
	                input.expect(",");

				int argumentIndex = -1;

				// while parsing named args, determine parameter index
				if(argumentNames != null)
				{
					// Peeks without consuming, so a positional value token is still there for the
					// type parser.
					String argName = input.peekToken();
					// search for argument name, and set argument index
					for (int i=0; i<argumentNames.Length; i++)
						if (argName.Equals(argumentNames[i]))
							argumentIndex = i;
				}

				// first argument determines mode of passing arguments
				if(isFirstArg)
					isNamedArgs = (argumentIndex >= 0);
				// further arguments are not permitted to change type
				else if(isNamedArgs != (argumentIndex >= 0))
					throw new ParseFailedException("Cannot have both explicit and implicit parameters");

				// if positional argument then use FIFO rule to assign to param index
				if (argumentIndex < 0)
				{
					// use next positional arg
					argumentIndex = positionalArgCounter;
					// update counter for further positional args
					positionalArgCounter++;
				} else // assume explicit argument name and check '='
				{
					input.expect(argumentNames[argumentIndex]);
					input.expect("=");
				}

				// Also catches positional overflow, for example a fourth positional value with
				// three types.
				if (argumentIndex >= argumentTypes.Length)
					throw new ParseFailedException("Too many arguments");

				string type = argumentTypes[argumentIndex];
				// Types resolve through the shared parser registry; an unregistered type name
				// fails the parse.
				ParameterParser parser = ParserDatabase.getParser(type);

				if (parser == null)
					throw new ParseFailedException("Unknown type: " + type);
				
				try
				{
					// we have to handle a nested parser exception
					returnArray[argumentIndex] = parser.parse(input);
				}
				catch(Exception ex)
				{
					// Any nested failure is rewrapped so callers only have to catch
					// ParseFailedException; the inner stack trace is lost.
					throw new ParseFailedException(ex.Message);
				}
            
				isFirstArg = false;
				parsedArgCounter++;
			}

			// Compares a count, not filled slots, so a named argument given twice can hide one
			// that was omitted.
			if (parsedArgCounter < returnArray.Length)
				throw new ParseFailedException("Not enough arguments");

			return returnArray;
		}
	}
}
