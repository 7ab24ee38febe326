/*
 * Wraps a SessionId as an ISession and converts it to and from text; ParseSession maps null to
 * null, and SessionToString accepts only SessionWrapper instances, throwing InvalidCastException
 * for any other ISession.
 */
namespace GaltaVan.LabAssistant.Security 
{
	using System;
	using GaltaVan.DataSets;

	public class SessionWrapper : ISession
	{
		SessionId	sessionId;

		public SessionWrapper(SessionId sessionId)
		{
			this.sessionId = sessionId;
		}

		public SessionId SessionId
		{
			get
			{
				return sessionId;
			}
		}
	}

	public class SessionParser : ISessionParser
	{
		public String SessionToString(ISession session)
		{
			SessionWrapper sw = (SessionWrapper)session;
			return sw.SessionId.ToString();
		}

		public ISession ParseSession(String strRepSession)
		{
			if (strRepSession == null)
				return null;

			return new SessionWrapper(new SessionId(strRepSession));
		}
	}
}
