/*
 * Tracks which session and context the current code runs under. Each thread has its own stack of
 * SessionAndContextKeeper entries: the Begin methods push them, and disposing the returned keeper
 * pops them. When a thread's stack is empty, the process-wide global session and its user info
 * apply. Keepers must be disposed in reverse order of their Begin calls, on the thread that began
 * them.
 */
using System;
using System.Collections;

namespace GaltaVan.LabAssistant.Security
{
	public class SessionTracker
	{
		public static event EventHandler GlobalSessionChanged;

		private SessionTracker() {}

		/// <summary>
		/// Because the field is ThreadStatic, it starts null on every thread, and the getter below
		/// creates that thread's stack on first use.
		/// </summary>
		[ThreadStatic]
		private static Stack _sessionStack;

		private static Stack SessionStack {
			get {
				if (_sessionStack == null) _sessionStack = new Stack();
				return _sessionStack;
			}
		}

		/// <summary>
		/// With an empty stack this returns the shared Empty keeper, whose ContextId is Guid.Empty.
		/// </summary>
		private static SessionAndContextKeeper StackTop {
			get {
				if (SessionStack.Count > 0)
					return (SessionAndContextKeeper)SessionStack.Peek();
				else
					return SessionAndContextKeeper.Empty;
			}
		}

		/// <summary>
		/// Throws if top is not the newest entry, leaving the stack unchanged. Example: after Begin
		/// A and Begin B, disposing A throws, while disposing B then A succeeds. Disposing a keeper
		/// twice, or on another thread, also throws, since that stack is either empty or topped by
		/// another keeper.
		/// </summary>
		internal static void PopSession(SessionAndContextKeeper top) {
			if (SessionStack.Peek() != top)
				throw new InvalidOperationException("Unexpected session and context has been ended.");
			SessionStack.Pop();
		}

		/// <summary>
		/// These are static without ThreadStatic, so all threads share them, unlike the session
		/// stack.
		/// </summary>
		private static SessionId globalSessionId = SessionId.Empty;
		private static UserInfo globalUserInfo = null;

		private static void OnGlobalSessionChanged(EventArgs e) {
			if(GlobalSessionChanged != null) GlobalSessionChanged(null, e);
		}


		public static readonly SessionId InternalSessionId = new SessionId("DF6BC04C-0E90-4cf3-85F9-BCFB62ECDF67");

		public static SessionId GlobalSessionId {
			get {
				return globalSessionId;
			}
			// Setting the id alone clears the stored user info; use SetGlobalSessionId to supply
			// both.
			set {
				globalSessionId = value;
				globalUserInfo = null;
				OnGlobalSessionChanged(EventArgs.Empty);
			}
		}

		public static SessionAndContext GlobalSession {
			get {
				return new SessionAndContext(globalSessionId, Guid.Empty);
			}
		}

		public static void SetGlobalSessionId(SessionId sessionId, UserInfo userInfo) {
			globalSessionId = sessionId;
			globalUserInfo = userInfo;
			OnGlobalSessionChanged(EventArgs.Empty);
		}

		public static SessionId CurrentSession {
			get {
				if (SessionStack.Count > 0)
					return StackTop.SessionId;
				else
					return globalSessionId;
			}
		}

		/// <summary>
		/// Null whenever any session or context has been begun on this thread, even if it repeats
		/// the global session id.
		/// </summary>
		public static UserInfo CurrentGlobalUserInfo {
			get {
				if(SessionStack.Count == 0) {
					return globalUserInfo;
				}
				return null;
			}
		}

		public static Guid CurrentContextId {
			get {
				return StackTop.ContextId;
			}
		}

		public static SessionAndContext CurrentSessionAndContext {
			get {
				return new SessionAndContext(CurrentSession, CurrentContextId, CurrentGlobalUserInfo);
			}
		}

		/// <summary>
		/// Pushes the fixed InternalSessionId with an empty context id.
		/// </summary>
		public static SessionAndContextKeeper BeginInternalSession() {
			SessionAndContextKeeper skipper = new SessionAndContextKeeper(InternalSessionId, Guid.Empty);
			SessionStack.Push(skipper);
			return skipper;
		}

		/// <summary>
		/// Keeps the current context id. BeginContext does the reverse: it keeps the current
		/// session and replaces the context.
		/// </summary>
		public static SessionAndContextKeeper BeginSession(SessionId sessionId) {
			SessionAndContextKeeper skipper = new SessionAndContextKeeper(sessionId, CurrentContextId);
			SessionStack.Push(skipper);
			return skipper;
		}

		public static SessionAndContextKeeper BeginSession(SessionId sessionId, Guid contextId) {
			SessionAndContextKeeper skipper = new SessionAndContextKeeper(sessionId, contextId);
			SessionStack.Push(skipper);
			return skipper;
		}

		public static SessionAndContextKeeper BeginSession(SessionAndContext sessionAndContext) {
			SessionAndContextKeeper skipper = new SessionAndContextKeeper(sessionAndContext.SessionId, sessionAndContext.ContextId);
			SessionStack.Push(skipper);
			return skipper;
		}

		public static SessionAndContextKeeper BeginContext(Guid contextId) {
			SessionAndContextKeeper skipper = new SessionAndContextKeeper(CurrentSession, contextId);
			SessionStack.Push(skipper);
			return skipper;
		}
	}

	public sealed class SessionAndContextKeeper : IDisposable {
		private SessionId sessionId;
		private Guid contextId;
		private UserInfo userInfo;

		internal SessionAndContextKeeper() {
		}

		internal SessionAndContextKeeper(SessionId sessionId, Guid contextId) {
			this.sessionId = sessionId;
			this.contextId = contextId;
		}

		internal SessionAndContextKeeper(SessionId sessionId, Guid contextId, UserInfo userInfo) {
			this.sessionId = sessionId;
			this.contextId = contextId;
			this.userInfo = userInfo;
		}

		public SessionId SessionId {
			get { return sessionId; }
		}

		public Guid ContextId {
			get { return contextId; }
		}

		public UserInfo UserInfo {
			get { return userInfo; }
		}

		internal static readonly SessionAndContextKeeper Empty = new SessionAndContextKeeper();

		/// <summary>
		/// Pops this keeper from the calling thread's stack; PopSession enforces the ordering rule.
		/// </summary>
		public void Dispose() {
			SessionTracker.PopSession(this);
		}
	}

	public sealed class SessionAndContext {
		private SessionId sessionId;
		private Guid contextId;
		private UserInfo userInfo;

		internal SessionAndContext(SessionId sessionId, Guid contextId) {
			this.sessionId = sessionId;
			this.contextId = contextId;
		}

		internal SessionAndContext(SessionId sessionId, Guid contextId, UserInfo userInfo) {
			this.sessionId = sessionId;
			this.contextId = contextId;
			this.userInfo = userInfo;
		}

		public SessionId SessionId {
			get { return sessionId; }
		}

		public Guid ContextId {
			get { return contextId; }
		}

		public UserInfo UserInfo {
			get { return userInfo; }
		}

	}
}
