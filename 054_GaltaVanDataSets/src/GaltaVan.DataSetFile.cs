/*
 * Abstract base for dataset input streams: subclasses supply the low-level token, number, block,
 * quotation and checksum readers, and this layer builds on them the token checks, matching,
 * decoration handling and NaN-mapped reads. It also carries per-stream state that the reading code
 * shares: a tag table linking objects and integer tags, one-shot slots for a passed tag and passed
 * ids that reset when read, and a list of values created during the read. On close or Dispose, if
 * notification is on, every recorded value gets the read-complete callback, and then the list is
 * cleared.
 */
using GaltaVan.Util;
using System;
using System.IO;
using System.Collections;

namespace GaltaVan.DataSets {
/// <summary>
///   Abstract base class to construct your Dataset input streams
/// </summary>
public abstract class DatasetInputStream : DatasetStream, System.IDisposable {
	/// <summary>
	/// Links objects and integer tags both ways through assignTag, getTag and getTaggedObject.
	/// </summary>
	private IntegerTagTable tagTable = new IntegerTagTable( );
	/// <summary>
	/// Stays 0.93 until setSourceVersion is called, while sourceDataVersion starts at 0.0.
	/// </summary>
	private double sourceVersion = 0.93;
	private double sourceDataVersion;
	/// <summary>
	/// One-shot hand-off: passTag stores a tag and getPassedTag returns it and resets it to 0, so 0
	/// means nothing was passed.
	/// </summary>
	private int passedTag = 0;
	private String sourceName;
	/// <summary>
	/// Same hand-off pattern as passedTag, except the slot resets to IntEx.Undefined after each Get
	/// call.
	/// </summary>
	private IntEx passedAssignedId = IntEx.Undefined;
	private IntEx passedAssignedCommentId = IntEx.Undefined;
	/// <summary>
	/// Filled by AddCreatedValue during the read and emptied by NotifyReadComplete.
	/// </summary>
	private ArrayList createdValues = new ArrayList( );
	/// <summary>
	/// When false, close and NotifyReadComplete do nothing, so created values keep accumulating.
	/// </summary>
	private bool shouldNotifyReadValues = true;

	public abstract bool endOfStream( );
	public abstract int currentLine( );

	public abstract char readChar( );

	public abstract int readInt( );
	public abstract CInteger readInteger( );
	public abstract LongEx readLong( );
	public abstract CBoolean readBoolean( );
	public abstract DoubleEx readDouble( );
	public abstract string readToken( );
	public abstract string peekToken( );

	public abstract void expectBlockBegin( int blockMask );
	public abstract void expectBlockEnd( int blockMask );
	public abstract int peekBlockBegin( int blockMask );
	public abstract int peekBlockEnd( int blockMask );

	public abstract void Skip( );

	public abstract void BeginQuotation( );
	public abstract ISourceQuote EndQuotation( );

	public abstract void setTimeOrigin( double timeOrigin );

	public abstract void setEnableChecksumming( bool enable );
	public abstract int getChecksum( );

	/// <summary>
	/// Reads until count bytes are in the buffer or the stream ends, since one Read may return
	/// fewer bytes than asked. Returns the number of bytes read.
	/// </summary>
	protected static int ReadFully( Stream stream, byte[] buffer, int offset, int count ) {
		int read = 0;
		while( read < count ) {
			int n = stream.Read( buffer, offset + read, count - read );
			// A zero return marks end of stream, so the result can be short: asking for 8 bytes
			// when 5 remain returns 5.
			if( n <= 0 ) {
				break;
			}
			read += n;
		}
		return read;
	}

	public void NotifyReadComplete( ) {
		if( !shouldNotifyReadValues ) {
			return;
		}

		// Each value is keyed by itself, so Hashtable.Add throws ArgumentException if the same
		// value was registered twice.
		Hashtable attachmentHash = new Hashtable( );		

		for( int i = 0; i < createdValues.Count; i++ ) {
			Value value = (Value)createdValues[ i ];            
			attachmentHash.Add( value, value );
		}

		// Notify that values have been read	
		for( int i = 0; i < createdValues.Count; i++ ) {
			Value value = (Value)createdValues[ i ];
			value.InternalOnReadComplete_Meh( attachmentHash );
		} 
   
		// After clearing, a later call notifies only values added since this one.
		createdValues.Clear( );
	}

	/// <summary>
	/// Notifies only when enabled, and returns null without reporting an error.
	/// </summary>
	public virtual IOException close() {
		if( shouldNotifyReadValues ) {
			NotifyReadComplete( );
		}

		return null;
	}

	public void Dispose( ) {
		close( );
	}

	public virtual bool isDecorated() {
		return false;
	}

	/// <summary>
	///    Reads in a real value, return <see cref="double.NaN"/> for INVALID
	/// </summary>
	/// <returns></returns>
	/// <remarks>override for better spped</remarks>
	public virtual double readRawDouble( ) {
		DoubleEx val = readDouble( );
		if( !val.Valid ) {
			return double.NaN;
		} else {
			return val.Value;
		}
	}

	/// <summary>
	///    Reads in a real value, return invalid if needed.
	/// </summary>
	/// <returns></returns>
	public virtual DoubleEx readTime( ) {
		// readRawTime goes through this method, so by default it maps an invalid double to NaN
		// exactly as readRawDouble does.
		return readDouble( );
	}

	/// <summary>
	///    Reads in a time in seconds, return <see cref="double.NaN"/> for invalid
	/// </summary>
	/// <returns></returns>
	/// <remarks>override for better spped</remarks>
	public virtual double readRawTime( ) {
		DoubleEx val = readTime( );

		if( !val.Valid ) {
			return double.NaN;
		} else {
			return val.Value;
		}
	}

	public virtual String readQuote( ) {
		return readToken( );
	}

	public virtual void expectToken( String str ) {
		String tok = readToken( );
		// A mismatch throws with the position appended: expecting "{" gives "\"{\" expected", a
		// newline, then the source description.
		if( !tok.Equals( str ) )
			throwException( "\"" + str + "\" expected" );
	}

	public virtual void skipToken( String str ) {
		String tok = peekToken( );
		// The token is consumed only on an exact match, and a null peek leaves the stream
		// untouched.
		if( tok != null && tok.Equals( str ) )
			readToken( );
	}

	public virtual bool match( String str ) {
		String tok = peekToken( );
		// A null peek makes str.Equals return false, but str itself must be non-null.
		if( str.Equals( tok ) )
			return true;

		return false;
	}

	public virtual bool matchAndEat( String str ) {
		if( match( str ) ) {
			readToken( );
			return true;
		}

		return false;
	}

	public virtual void ignoreDecoration( String str ) {
		// These checks run only when isDecorated is true, and the base returns false, so both
		// methods are no-ops here.
		if( isDecorated( ) ) {
			skipToken( str );
		}
	}
	public virtual void expectDecoration( String str ) {
		if( isDecorated( ) ) {
			expectToken( str );
		}
	}

	public virtual String describePosition( ) {
		// With the name a.ds the result is Source name: "a.ds", and with no name it is Source
		// name: unknown.
		return "Source name: " + ( sourceName != null
			? "\"" + sourceName + "\""
			: "unknown" );
	}

	public virtual DatasetStreamException createException( String comment ) {
		return new DatasetStreamException( comment + "\n" + describePosition( ) );
	}

	public virtual void throwException( String comment ) {
		throw createException( comment );
	}

	public double getSourceVersion( ) {
		return sourceVersion;
	}

	public void setSourceVersion( double sourceVersion ) {
		this.sourceVersion = sourceVersion;
	}

	public double getSourceDataVersion( ) {
		return sourceDataVersion;
	}

	public void setSourceDataVersion( double sourceDataVersion ) {
		this.sourceDataVersion = sourceDataVersion;
	}

	public void setSourceName( String name ) {
		this.sourceName = name;
	}

	private IntegerTagTable getTagTable( ) {
		return tagTable;
	}

	public void assignTag( Object _object, int tag ) {
		tagTable.assignTag( _object, tag );
	}

	public int getTag( Object _object ) {
		return tagTable.getTag( _object );
	}

	public Object getTaggedObject( int tag ) {
		return tagTable.getObject( tag );
	}

	internal void passTag( int tag ) {
		passedTag = tag;
	}

	internal int getPassedTag( ) {
		int result = passedTag;
		passedTag = 0;
		return result;
	}

	internal void PassAssignedId( IntEx assignedId ) {
		passedAssignedId = assignedId;
	}

	internal IntEx GetPassedAssignedId( ) {
		IntEx result = passedAssignedId;
		passedAssignedId = IntEx.Undefined;
		return result;
	}

	internal void PassAssignedCommentId( IntEx assignedCommentId ) {
		passedAssignedCommentId = assignedCommentId;
	}

	internal IntEx GetPassedAssignedCommentId( ) {
		IntEx result = passedAssignedCommentId;
		passedAssignedCommentId = IntEx.Undefined;
		return result;
	}

	internal void AddCreatedValue( Value val ) {
		createdValues.Add( val );
	}

	internal bool ShouldNotifyReadValues {
		get {
			return shouldNotifyReadValues;
		}
		set {
			shouldNotifyReadValues = value;
		}
	}

	internal Value[] GetCreatedValues( ) {
		// Returns a new Value[] and leaves the list in place until NotifyReadComplete clears it.
		return (Value[])createdValues.ToArray( typeof( Value ) );
	}
}
}
