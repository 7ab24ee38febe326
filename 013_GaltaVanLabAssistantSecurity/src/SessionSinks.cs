/*
 * Carries the caller's session across remoting calls. On the client, SessionClientSink reads the
 * session id and context id that SessionTracker holds for the calling thread. It stores them under
 * one named slot in each method call's logical call context, on both the message sink path and the
 * channel sink path. On the server, SessionServerSink takes that data out of the incoming call,
 * removes the slot and runs the rest of the sink chain inside SessionTracker.BeginSession. Calls
 * without this data pass through unchanged.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using Belikov.GenuineChannels.DotNetRemotingLayer;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The session and context of the calling thread, carried in a remoting call's call context.
	/// </summary>
	[Serializable]
	internal sealed class SessionCallData : ILogicalThreadAffinative
	{
		/// <summary>
		/// Both sinks use this slot name, so the client's SetData and the server's GetData must
		/// agree on it.
		/// </summary>
		internal const string Name = "GaltaVan.LabAssistant.Security.Session";

		/// <summary>
		/// The class is serializable and implements ILogicalThreadAffinative, so the logical call
		/// context sends this object along with the remoting call.
		/// </summary>
		internal SessionId SessionId;
		internal Guid ContextId;

		internal SessionCallData(SessionId sessionId, Guid contextId)
		{
			this.SessionId = sessionId;
			this.ContextId = contextId;
		}
	}

	/// <summary>
	/// First sink of a client channel: puts the session and context of the calling thread
	/// (SessionTracker) into each call's call context, then hands the call to the formatter.
	/// </summary>
	public class SessionClientSink : IClientChannelSink, IMessageSink
	{
		private BasicChannelWithSecurity channel;
		private IMessageSink nextSink;
		private string url;

		public SessionClientSink(BasicChannelWithSecurity channel, IMessageSink next, string url)
		{
			this.channel = channel;
			this.nextSink = next;
			this.url = url;
		}

		private static void AddSession(IMessage msg)
		{
			IMethodMessage call = msg as IMethodMessage;
			if(call == null)
				return;
			SessionId sessionId = SessionTracker.CurrentSession;
			Guid contextId = SessionTracker.CurrentContextId;
			// The data is sent when either id is set. When both are empty the slot is freed, and
			// the server then runs the call without a session.
			if(sessionId != SessionId.Empty || contextId != Guid.Empty)
				call.LogicalCallContext.SetData(SessionCallData.Name, new SessionCallData(sessionId, contextId));
			else
				call.LogicalCallContext.FreeNamedDataSlot(SessionCallData.Name);
		}

		public IMessage SyncProcessMessage(IMessage msg)
		{
			AddSession(msg);
			// The session is added before the message is passed on, so it goes out with the call.
			return nextSink.SyncProcessMessage(msg);
		}

		public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
		{
			AddSession(msg);
			return nextSink.AsyncProcessMessage(msg, replySink);
		}

		public IMessageSink NextSink
		{
			get { return nextSink; }
		}

		private IClientChannelSink NextClientSink
		{
			// This direct cast throws if the next sink is not a channel sink, whereas
			// NextChannelSink returns null instead.
			get { return (IClientChannelSink)nextSink; }
		}

		public IClientChannelSink NextChannelSink
		{
			get { return nextSink as IClientChannelSink; }
		}

		public IDictionary Properties
		{
			get { return NextChannelSink != null ? NextChannelSink.Properties : null; }
		}

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			AddSession(msg);
			NextClientSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg,
			ITransportHeaders headers, Stream stream)
		{
			AddSession(msg);
			NextClientSink.AsyncProcessRequest(sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state,
			ITransportHeaders headers, Stream stream)
		{
			// Passes the response on up the stack, since this sink has nothing to do on the way
			// back.
			sinkStack.AsyncProcessResponse(headers, stream);
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return NextClientSink.GetRequestStream(msg, headers);
		}
	}

	/// <summary>
	/// Server sink after the formatter: runs each call in the session and context that the
	/// client's SessionClientSink sent with it.
	/// </summary>
	public class SessionServerSink : IServerChannelSink
	{
		private IServerChannelSink next;

		public SessionServerSink(IServerChannelSink next)
		{
			this.next = next;
		}

		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg,
			ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			SessionCallData data = null;
			IMethodMessage call = requestMsg as IMethodMessage;
			if(call != null)
			{
				data = call.LogicalCallContext.GetData(SessionCallData.Name) as SessionCallData;
				// Frees the slot after reading it, so the session data goes no further than this
				// sink.
				call.LogicalCallContext.FreeNamedDataSlot(SessionCallData.Name);
			}

			if(data == null)
				return next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
					out responseMsg, out responseHeaders, out responseStream);

			// The session begun here ends when the using block exits, even if the next sink
			// throws. A call that the next sink completes asynchronously finishes after the
			// session has ended.
			using(SessionTracker.BeginSession(data.SessionId, data.ContextId))
			{
				return next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
					out responseMsg, out responseHeaders, out responseStream);
			}
		}

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(msg, headers, stream);
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers)
		{
			// This sink writes nothing to the response, so it supplies no stream.
			return null;
		}

		public IServerChannelSink NextChannelSink
		{
			get { return next; }
		}

		public IDictionary Properties
		{
			// Properties come from the next sink, or are null when there is no next sink.
			get { return next != null ? next.Properties : null; }
		}
	}
}
