/*
 * Holds the shared byte codes and block delimiter bytes that the binary dataset stream classes use
 * to tag what comes next in the stream. It also holds a small wrapper for quoted binary data that
 * can be discarded.
 */
#define COERCE_RAW

using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.Util.Xml;


namespace GaltaVan.DataSets
{
	#region BinaryDataSetStreamCommon
	public class BinaryDataSetStreamCommon 
	{
		#region Constructor
		public BinaryDataSetStreamCommon()
		{
		}
		#endregion

		#region BinQuote Class    
		internal class BinQuote : ISourceQuote
		{
			#region Constructors
			/// <summary>
			/// A null array creates a quote that already counts as discarded.
			/// </summary>
			internal BinQuote(byte[] binArray)
			{
				this.binArray = binArray;
			}
			#endregion

			#region Properties
			/// <summary>
			/// Lets callers check for data first, since reading BinArray after a discard throws.
			/// </summary>
			internal bool HasData
			{
				get { return (binArray != null); }
			}


			internal byte[] BinArray
			{
				get 
				{
					if (binArray == null)
						throw new DatasetStreamException("Binary quote discarded");
					else
						return binArray;
				}
			}
			#endregion		

			#region Variables
			private byte[] binArray; // Valid string, or null if the string has been discarded
			#endregion
		}	
		#endregion	
	
		#region Constants
		/// <summary>
		/// These codes mark the kind of item that follows in the binary stream. Every value here is
		/// distinct, so a code identifies exactly one item kind.
		/// </summary>
		public const byte ByteCodeInvalid = 2;

		public const byte ByteCodeToken = 3;

		public const byte ByteCodeBlockBegin = 4;
		public const byte ByteCodeBlockEnd = 5;

		public const byte ByteCodeDouble = 6;

		public const byte ByteCodeInteger = 7;

		public const byte ByteCodeBooleanFalse = 8;
		public const byte ByteCodeBooleanTrue = 9;
		public const byte ByteCodeQuote = 10;
		public const byte ByteCodeLong = 11;
		public const byte ByteCodeInvalidRangeStart = 12;

		// From class XmlDatasetProcessor
		internal const byte ChBlockBeginData = (byte) '{';
		internal const byte ChBlockBeginComment = (byte) '(';
		internal const byte ChBlockBeginIndex = (byte) '[';
		/// <summary>
		/// The quote block opens and closes with the same byte, unlike the three bracket pairs.
		/// </summary>
		internal const byte ChBlockBeginQuote = (byte) '\"';
										  
		internal const byte ChBlockEndData = (byte) '}';
		internal const byte ChBlockEndComment = (byte) ')';
		internal const byte ChBlockEndIndex = (byte) ']';
		internal const byte ChBlockEndQuote = (byte) '\"';
		#endregion
	}
	#endregion
}
