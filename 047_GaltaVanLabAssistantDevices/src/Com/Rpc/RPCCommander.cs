/*
 * Gives a plain-text console over an RPC client. Execute parses a command line, finds the remote
 * function by name, parses its arguments with ParserDatabase, invokes it through the real-time
 * streamer and returns the result as text lines. Calls seen on the streamer are turned into
 * strings by the nested Listener and raised as CommandIntercepted events. The listener is attached
 * to the streamer only while that event has handlers. The dispatcher and handler collection
 * deliver each event to local and remote handlers, moving it onto a handler's synchronizing thread
 * when needed.
 */
using System;
using System.Text;
using System.Collections;
using GaltaVan.Util.Parser;
using GaltaVan.RCom;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public class RPCCommander : MarshalByRefObject
	{
		private RPCClient rpcClient;
		private RPCRealTimeStreamer streamer;
		/// <summary>
		/// One Listener instance is reused across every Start and Stop cycle.
		/// </summary>
		private Listener listener;
		private Hashtable remoteFunctions = new Hashtable();
		/// <summary>
		/// Tracks whether the listener is registered, so that Start and Stop do nothing when
		/// repeated.
		/// </summary>
		private bool listening;
		private RPCPlainTextCommandEventDispatcher commandIntercepted = new RPCPlainTextCommandEventDispatcher();
		/// <summary>
		/// Filled on the first Autocomplete call and not rebuilt after that.
		/// </summary>
		private string[] cachedFunctionList;

		public RPCPlainTextCommandEventHandlerCollection CommandIntercepted
		{
			get
			{
				return commandIntercepted.Collection;
			}
		}

		public RPCCommander( RPCClient rpcClient )
		{
			this.rpcClient = rpcClient;
			listener = new Listener( this );
			streamer = new RPCRealTimeStreamer( rpcClient );
			// Only functions with a non-negative id that are RemoteFunction instances are kept. If
			// two share a name, the later one wins, and Execute looks functions up only in this
			// snapshot.
			IEnumerator e = rpcClient.enumerateFunctions();
			while ( e.MoveNext() )
			{
				RPCFunction function = (RPCFunction) e.Current;
				if ( function.id >= 0 && function is RPC.RemoteFunction )
				{
					remoteFunctions[ function.name ] = function;
				}
			}
			// Ties the streamer subscription to whether anyone is listening for intercepted
			// commands.
			commandIntercepted.HandlersChangedSynchronized += new EventHandler( commandIntercepted_HandlersChanged );
		}

		private void Start()
		{
			if ( !listening )
			{
				streamer.addListener( listener );
				listening = true;
			}
		}

		private void Stop()
		{
			if ( listening )
			{
				listening = false;
				streamer.removeListener( listener );
			}
		}

		private void OnCommandIntercepted( string command )
		{
			RPCPlainTextCommandEventArgs e = new RPCPlainTextCommandEventArgs( command );
			commandIntercepted.Invoke( this, e );
		}

		/// <summary>
		/// Builds signatures in this form: a function with returnType int, name add and arguments
		/// (int a, int b) gives "int add( int a, int b )". With no arguments, isFirst stays true,
		/// so "void reset()" has no inner spaces. A function without a return type shows "async" if
		/// it is asynchronous, otherwise "void". argumentNames must be at least as long as
		/// argumentTypes.
		/// </summary>
		public string[] GetListOfFunctions()
		{
			IEnumerator e = rpcClient.enumerateFunctions();
			ArrayList list = new ArrayList();
			while ( e.MoveNext() )
			{
				RPCFunction function = (RPCFunction) e.Current;
				if ( function.id >= 0 && function is RPC.RemoteFunction )
				{
					StringBuilder b = new StringBuilder();
					if ( function.returnType != null )
					{
						b.Append( function.returnType );
					}
					else if ( function is RPC.AsynchronRemoteFunction )
					{
						b.Append( "async" );
					}
					else
					{
						b.Append( "void" );
					}
					b.Append( " " + function.name + "(" );
					string[] argumentTypes = function.argumentTypes;
					string[] argumentNames = function.argumentNames;
					bool isFirst = true;
					for ( int i = 0; argumentTypes != null && i < argumentTypes.Length; i++ )
					{
						if ( !isFirst ) b.Append( "," );
						b.Append( " " + argumentTypes[ i ] + " " + argumentNames[ i ] );
						isFirst = false;
					}
					if ( !isFirst ) b.Append( " " );
					b.Append( ")" );
					list.Add( b.ToString() );
				}
			}
			string[] functions = new string[ list.Count ];
			for ( int i = 0; i < list.Count; i++ )
			{
				functions[ i ] = (string)list[ i ];
			}
			return functions;
		}

		/// <summary>
		/// Returns the one function name that starts with the prefix, or null when there is no
		/// match or more than one. Given setTemp and setName, "setT" gives "setTemp" and "set"
		/// gives null. An empty prefix matches every name.
		/// </summary>
		public string Autocomplete( string command )
		{
			if ( cachedFunctionList == null )
			{
				IEnumerator e = rpcClient.enumerateFunctions();
				ArrayList list = new ArrayList();
				while ( e.MoveNext() )
				{
					RPCFunction function = (RPCFunction) e.Current;
					if ( function.id >= 0 && function is RPC.RemoteFunction )
					{
						list.Add( function.name );
					}
				}
				cachedFunctionList = (string[]) list.ToArray( typeof(string) );
			}
			int index = -1;
			for ( int i = 0; i < cachedFunctionList.Length; i++ )
			{
				if ( cachedFunctionList[ i ].StartsWith( command ) )
				{
					if ( index >= 0 ) return null;
					index = i;
				}
			}
			if ( index >= 0 ) return cachedFunctionList[ index ];
			return null;
		}

		/// <summary>
		/// Splits on any run of CR and LF characters and drops empty pieces: "a\r\n\r\nb" gives
		/// ["a","b"], and an empty input gives an empty array.
		/// </summary>
		private string[] splitToStrings( string multilineString )
		{
			int oldPos = 0;
			ArrayList list = new ArrayList();
			for(;;)
			{
				int delimeter = multilineString.IndexOfAny( lineDelimeters, oldPos );
				if (delimeter < 0)
				{
					if (multilineString.Length - oldPos <= 0) break;
					list.Add(multilineString.Substring(oldPos));
					break;
				}
				if (delimeter - oldPos > 0) list.Add(multilineString.Substring(oldPos, delimeter - oldPos));
				oldPos = delimeter;
				while ((oldPos < multilineString.Length) &&
					(lineDelimetersStr.IndexOf(multilineString[oldPos]) >= 0)) oldPos++;
			}
			return (string[]) list.ToArray( typeof(string) );
		}

		public string[] Execute( string command )
		{
			StringSourceInput input = new StringSourceInput( command );
			// The space eater skips blanks between tokens, so "name  1 2" tokenizes the same as
			// "name 1 2".
			input.pushWhitespaceEater( new SpaceEater() );
			if ( input.matchAndEat( "?" ) ) return GetListOfFunctions();
			string name = input.readToken();
			// readToken yields null when the command has no token.
			if ( name == null ) return null;
			RPC.RemoteFunction function = (RPC.RemoteFunction) remoteFunctions[ name ];
			if ( function == null ) return new string[] { "Unknown function" };
			if ( function.argumentTypes == null ) return new string[] { "Unknown parameters" };
			ParameterParser parser = ParserDatabase.getParser( function.argumentTypes, function.argumentNames );
			object[] args;
			try
			{
				// The set parser's result must be an object[] of argument values, or this cast
				// throws.
				args = (object[]) parser.parse( input );
			}
			catch ( ParseFailedException e )
			{
				// Parse errors are reported as output lines instead of being thrown. Exceptions
				// other than ParseFailedException still propagate.
				return splitToStrings( e.ToString() );
			}
			try
			{
				if ( function is RPC.SynchronRemoteFunction )
				{
					object result = streamer.invokeSynchronFunction( function, args );
					// A null result from a synchronous call is shown as "void".
					string s = "void";
					if ( result != null )
					{
						s = ObjectWriterDatabase.writeObject( result, function.returnType );
					}
					return splitToStrings( s );
				}
				else
				{
					streamer.invokeAsynchronFunction( function, args );
					// Asynchronous calls return immediately with no output lines.
					return new string[0];
				}
			}
			catch ( RPCException e )
			{
				// Only RPCException is turned into output. Any other exception from the invocation
				// propagates to the caller.
				return splitToStrings( "Caught RPCException( " + e.ToString() + " )" );
			}
		}

		private class Listener : RPCRealTimeStreamer.GenericMethodRPCClientListener
		{
			private RPCCommander owner;
			/// <summary>
			/// A single buffer is cleared with Length = 0 and refilled on each call, so it holds
			/// only the latest message.
			/// </summary>
			private StringBuilder buffer = new StringBuilder();

			internal Listener( RPCCommander owner )
			{
				this.owner = owner;
			}

			public void asynchronFunctionCalled( RPCFunction function, object[] arguments )
			{
				buffer.Length = 0;
				buffer.Append( function.name );
				buffer.Append( "( " );
				buffer.Append( ObjectWriterDatabase.writeObjectSet( arguments, function.argumentTypes, function.argumentNames ) );
				buffer.Append( " )" );
				owner.OnCommandIntercepted( buffer.ToString() );
			}

			/// <summary>
			/// Produces text such as "callback: name( args ) = value at time". The " = value" part
			/// is added only when the function declares a return type.
			/// </summary>
			public void synchronFunctionCallbacked( RPCFunction function, double time, object[] arguments, object returnValue )
			{
				buffer.Length = 0;
				buffer.Append( "callback: " );
				buffer.Append( function.name );
				buffer.Append( "( " );
				buffer.Append( ObjectWriterDatabase.writeObjectSet( arguments, function.argumentTypes, function.argumentNames ) );
				buffer.Append( " )" );
				if ( function.returnType != null )
				{
					buffer.Append( " = " );
					buffer.Append( ObjectWriterDatabase.writeObject( returnValue, function.returnType ) );
				}
				buffer.Append( " at " + time );
				owner.OnCommandIntercepted( buffer.ToString() );
			}
		}

		/// <summary>
		/// Raised when the handler set changes: an empty set detaches the streamer listener, and
		/// any handler attaches it.
		/// </summary>
		private void commandIntercepted_HandlersChanged( object sender, EventArgs e )
		{
			if ( commandIntercepted.IsEmpty )
			{
				Stop();
			}
			else
			{
				Start();
			}
		}

		private const string lineDelimetersStr = "\r\n";
		/// <summary>
		/// Both CR and LF count as line breaks, so both CRLF and lone LF endings split.
		/// </summary>
		private static readonly char[] lineDelimeters = lineDelimetersStr.ToCharArray();
	}

	/// <summary>
	/// Provides data for the <see cref="RPCPlainTextCommandEventHandler"/> event.
	/// </summary>
	[ Serializable ]
	public class RPCPlainTextCommandEventArgs : EventArgs
	{
		private string command;

		public RPCPlainTextCommandEventArgs( string command )
		{
			this.command = command;
		}

		public string Command
		{
			get
			{
				return command;
			}
		}
	}

	public delegate void RPCPlainTextCommandEventHandler( object source, RPCPlainTextCommandEventArgs e );

	public sealed class RPCPlainTextCommandEventDispatcher : DelegateDispatcher
	{
		private RPCPlainTextCommandEventHandlerCollection collection;

		public RPCPlainTextCommandEventDispatcher() : base( false )
		{
		}

		public RPCPlainTextCommandEventDispatcher( bool allowSynchronous ) : base( allowSynchronous )
		{
		}

		/// <summary>
		/// Created lazily under the lock, so concurrent callers all get the same collection.
		/// </summary>
		public RPCPlainTextCommandEventHandlerCollection Collection
		{
			get
			{
				lock ( this )
				{
					if ( collection == null ) collection = new RPCPlainTextCommandEventHandlerCollection( this );
					return collection;
				}
			}
		}

		/// <summary>
		/// Local handlers run first. Remote handlers then receive the sender and arguments packed
		/// in the order DoBeginInvoke unpacks them.
		/// </summary>
		public void Invoke( object sender, RPCPlainTextCommandEventArgs e )
		{
			RPCPlainTextCommandEventHandler local = (RPCPlainTextCommandEventHandler) LocalHandlers;
			if ( local != null ) local( sender, e );
			if ( HasRemoteHandlers ) InvokeRemoteHandlers( new object[] { sender, e } );
		}

		protected override IAsyncResult DoBeginInvoke( Delegate d, object[] args, AsyncCallback ac, object state )
		{
			return ( (RPCPlainTextCommandEventHandler) d ).BeginInvoke( args[ 0 ], (RPCPlainTextCommandEventArgs) args[ 1 ], ac, state );
		}

		protected override void DoEndInvoke( Delegate d, IAsyncResult ar )
		{
			( (RPCPlainTextCommandEventHandler) d ).EndInvoke( ar );
		}
	}

	[ Serializable ]
	public sealed class RPCPlainTextCommandEventHandlerCollection : DelegateCollection
	{
		internal RPCPlainTextCommandEventHandlerCollection( RPCPlainTextCommandEventDispatcher dispatcher ) : base( dispatcher )
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add( RPCPlainTextCommandEventHandler eventHandler )
		{
			Add( eventHandler, true );
		}

		public void AddMainThread( RPCPlainTextCommandEventHandler eventHandler )
		{
			AddMainThread( eventHandler, true );
		}

		public void Remove( RPCPlainTextCommandEventHandler eventHandler )
		{
			base.Remove( eventHandler );
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				InternalHandler = new RPCPlainTextCommandEventHandler( InternalEventInvoked );
			}

			/// <summary>
			/// When the synchronizing object requires marshalling, this method re-invokes itself on
			/// that object's thread, either queued or blocking according to Asynchronous. On that
			/// thread InvokeRequired is false, so the destination handler is called directly.
			/// </summary>
			public void InternalEventInvoked( object source, RPCPlainTextCommandEventArgs e )
			{
				if ( SyncInvoke != null && SyncInvoke.InvokeRequired )
				{
					if ( Asynchronous )
					{
						SyncInvoke.BeginInvoke( InternalHandler, new object[] { source, e } );
					}
					else
					{
						SyncInvoke.Invoke( InternalHandler, new object[] { source, e } );
					}
				}
				else
				{
					RPCPlainTextCommandEventHandler del = (RPCPlainTextCommandEventHandler) DestHandler;
					if ( del != null ) del( source, e );
				}
			}
		}
	}
}
