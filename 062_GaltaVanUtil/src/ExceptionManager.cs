using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Where the program reports exceptions it did not expect: they are logged to <see cref="ExceptionLogger"/>
	/// and, when the user is to be told, handed to the <see cref="UnhandledException"/> handlers.
	/// </summary>
	public static class ExceptionManager
	{
		private static ILogger s_logger;

		/// <summary>The logger of unexpected exceptions; none by default.</summary>
		public static ILogger ExceptionLogger
		{
			get { return s_logger; }
			set { s_logger = value; }
		}

		/// <summary>Decides which exceptions are communication failures; without one, remoting, socket and IO errors are.</summary>
		public static IRemotingExceptionIdentifier RemotingExceptionIdentifier { get; set; }

		/// <summary>Raised for an unexpected exception that the user is to be told of.</summary>
		public static event ThreadExceptionEventHandler UnhandledException;

		/// <summary>Logs an unexpected exception; true when it is fatal (<see cref="IsFatalException"/>), so that the caller rethrows it.</summary>
		public static bool UnexpectedException(Exception e)
		{
			UnexpectedException(e, false);
			return IsFatalException(e);
		}

		/// <summary>Logs an unexpected exception and, if <paramref name="notify"/>, raises <see cref="UnhandledException"/>.</summary>
		public static void UnexpectedException(Exception e, bool notify)
		{
			ILogger logger = s_logger;
			if (logger != null)
				logger.Error("Unexpected exception: " + e.Message, e);
			else
				Console.Error.WriteLine("Unexpected exception: " + e);

			// A thread being aborted (its domain unloaded as the program ends) is logged, not put to
			// the user.
			ThreadExceptionEventHandler handler = UnhandledException;
			if (notify && handler != null && !(e is ThreadAbortException))
				handler(null, new ThreadExceptionEventArgs(e));
		}

		/// <summary>True for an exception that tells of a lost or failed connection.</summary>
		public static bool IsCommunicationException(Exception e)
		{
			if (e == null)
				return false;
			IRemotingExceptionIdentifier identifier = RemotingExceptionIdentifier;
			if (identifier != null)
				return identifier.IsRemotingException(e);
			return e is RemotingException || e is SocketException || e is IOException;
		}

		/// <summary>True for an exception after which the process cannot go on safely.</summary>
		public static bool IsFatalException(Exception e)
		{
			return e is OutOfMemoryException || e is StackOverflowException || e is ThreadAbortException
				|| e is AccessViolationException || e is ExecutionEngineException;
		}
	}
}
