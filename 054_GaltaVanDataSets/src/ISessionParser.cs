/*
 * Declares converting sessions to strings and back, and a provider of current and newly begun
 * sessions.
 */
using System;

namespace GaltaVan.DataSets
{
	public interface ISessionParser
	{
		string SessionToString(ISession session);

		ISession ParseSession(string strRepSession);
	}

	public interface ISessionProvider
	{
		IDisposable BeginSession(ISession session);

		ISession CurrentSession {get;}

		string StrRepCurrentSession {get;}
	}
}
