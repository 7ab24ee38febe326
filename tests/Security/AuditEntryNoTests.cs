using System;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Security
{
	/// <summary>
	/// The audit sequence number that an experiment writes at its start and end, read through the
	/// current audit manager, as the server reads it, while an entry is still being handed on.
	/// </summary>
	public class AuditEntryNoTests
	{
		private class Server : SecurityServerFixture
		{
		}

		[Test]
		public void TheCurrentEntryNumberIsReadWhileAnEntryIsBeingHandedOn()
		{
			// A domain of its own: the tests without a security server switch the current audit
			// manager off in theirs.
			AppDomain domain = AppDomain.CreateDomain("Security", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(AddAnEntryAndReadTheNumber);
				Assert.AreEqual("", domain.GetData("failure"));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void AddAnEntryAndReadTheNumber()
		{
			Server server = new Server();
			server.OpenServer();
			try
			{
				AuditManager.Current.AddEntry(AbsTime.Now, StandardAuditCategoryIds.Security, AuditEntryType.Standard,
					Guid.NewGuid(), ObjectIdType.None, "Injection 1 started.", null, AuditLevel.Info);
				AuditManager.Current.GetCurrentEntryNo();
				AppDomain.CurrentDomain.SetData("failure", "");
			}
			catch (Exception e)
			{
				AppDomain.CurrentDomain.SetData("failure", e.GetType().Name);
			}
			finally
			{
				server.CloseServer();
			}
		}
	}
}
