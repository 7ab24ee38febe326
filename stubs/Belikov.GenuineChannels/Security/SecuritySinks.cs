// Stand-in for Belikov.GenuineChannels (the remoting library): the channel sinks that carry a
// security session's proof. The client sink, after the formatter, adds the session's token and the
// proof of its key to the call's transport headers; the server sink, after the formatter, checks the
// proof with the server's key of the same name (once a session's proof is accepted, its later calls
// run as the user it proved) and runs the call as the proven user, or answers the caller with the
// error.
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.Utils;

namespace Belikov.GenuineChannels.Security
{
	/// <summary>A client key: writes the proof of its credentials into a call's headers.</summary>
	internal interface IClientKey
	{
		void WriteProof(ITransportHeaders headers);
	}

	/// <summary>A server key: checks a call's proof and returns the proven user, or throws.</summary>
	internal interface IServerKey
	{
		IPrincipal Check(ITransportHeaders headers);
	}

	internal static class SecurityHeaders
	{
		internal const string Session = "__GenuineSecuritySession";
		internal const string Login = "__GenuineLogin";
		internal const string Nonce = "__GenuineNonce";
		internal const string Proof = "__GenuineProof";
		internal const string Token = "__GenuineSessionToken";
	}

	internal sealed class SecurityClientSinkProvider : IClientChannelSinkProvider
	{
		private readonly BasicChannelWithSecurity channel;

		internal SecurityClientSinkProvider(BasicChannelWithSecurity channel)
		{
			this.channel = channel;
		}

		public IClientChannelSinkProvider Next { get; set; }

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			return new SecurityClientSink(this.channel, url, this.Next.CreateSink(channel, url, remoteChannelData));
		}
	}

	internal sealed class SecurityClientSink : IClientChannelSink
	{
		private readonly BasicChannelWithSecurity channel;
		private readonly string url;
		private readonly IClientChannelSink next;

		internal SecurityClientSink(BasicChannelWithSecurity channel, string url, IClientChannelSink next)
		{
			this.channel = channel;
			this.url = url;
			this.next = next;
		}

		public IClientChannelSink NextChannelSink { get { return this.next; } }
		public IDictionary Properties { get { return new Hashtable(); } }

		private void AddProof(ITransportHeaders headers)
		{
			SecurityContextKeeper keeper = SecurityContextKeeper.Current;
			if (keeper == null)
				return;
			SecuritySessionParameters session = keeper.Parameters;
			IClientKey key = this.channel.ITransportContext.IKeyStore.GetKey(session.Name) as IClientKey;
			if (key == null)
				throw new OperationException("GenuineChannels.Exception.Security.ContextNotFound",
					"The channel has no client key named '" + session.Name + "'.");
			headers[SecurityHeaders.Session] = session.Name;
			headers[SecurityHeaders.Token] = keeper.Token;
			key.WriteProof(headers);
		}

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			this.AddProof(requestHeaders);
			try
			{
				this.next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
			}
			catch (Exception e)
			{
				if (e is SocketException || e is IOException)
					this.channel.RaiseEvent(GenuineEventType.ChannelFailed, e, GenuineUrl.ChannelPart(GenuineUrl.FromTransport(this.url)));
				throw;
			}
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			this.AddProof(headers);
			this.next.AsyncProcessRequest(sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(headers, stream);
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return this.next.GetRequestStream(msg, headers);
		}
	}

	internal sealed class SecurityServerSinkProvider : IServerChannelSinkProvider
	{
		private readonly BasicChannelWithSecurity channel;

		internal SecurityServerSinkProvider(BasicChannelWithSecurity channel)
		{
			this.channel = channel;
		}

		public IServerChannelSinkProvider Next { get; set; }

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			return new SecurityServerSink(this.channel, this.Next.CreateSink(channel));
		}

		public void GetChannelData(IChannelDataStore channelData)
		{
		}
	}

	internal sealed class SecurityServerSink : IServerChannelSink
	{
		/// <summary>The established sessions: each session's token and the user that it proved.</summary>
		private static readonly Hashtable sessions = Hashtable.Synchronized(new Hashtable());

		private readonly BasicChannelWithSecurity channel;
		private readonly IServerChannelSink next;

		internal SecurityServerSink(BasicChannelWithSecurity channel, IServerChannelSink next)
		{
			this.channel = channel;
			this.next = next;
		}

		public IServerChannelSink NextChannelSink { get { return this.next; } }
		public IDictionary Properties { get { return new Hashtable(); } }

		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg,
			ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			string name = requestHeaders == null ? null : requestHeaders[SecurityHeaders.Session] as string;
			if (name == null)
				return this.next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
					out responseMsg, out responseHeaders, out responseStream);

			string token = requestHeaders[SecurityHeaders.Token] as string;
			IPrincipal principal = token == null ? null : (IPrincipal) sessions[token];
			try
			{
				IServerKey key = this.channel.ITransportContext.IKeyStore.GetKey(name) as IServerKey;
				if (key == null)
					throw new OperationException("GenuineChannels.Exception.Security.ContextNotFound",
						"The server has no key named '" + name + "'.");
				if (principal == null)
				{
					principal = key.Check(requestHeaders);
					if (token != null)
						sessions[token] = principal;
				}
			}
			catch (Exception e)
			{
				responseMsg = new ReturnMessage(e, requestMsg as IMethodCallMessage);
				responseHeaders = null;
				responseStream = null;
				return ServerProcessing.Complete;
			}

			IPrincipal previous = Thread.CurrentPrincipal;
			Thread.CurrentPrincipal = principal;
			try
			{
				return this.next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
					out responseMsg, out responseHeaders, out responseStream);
			}
			finally
			{
				Thread.CurrentPrincipal = previous;
			}
		}

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg,
			ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(msg, headers, stream);
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}
}
