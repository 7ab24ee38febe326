using System;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Security
{
	/// <summary>
	/// The audit sequence number that an experiment writes at its start and end, read through the
	/// current audit manager as the server reads it while entries are still being handed on.
	/// </summary>
	public class AuditEntryNoTests : SecurityServerFixture
	{
		[Test]
		public void TheCurrentEntryNumberCountsAnEntryAddedJustBefore()
		{
			long before = AuditManager.Current.GetCurrentEntryNo();
			AuditManager.Current.AddEntry(AbsTime.Now, StandardAuditCategoryIds.Security, AuditEntryType.Standard,
				Guid.NewGuid(), ObjectIdType.None, "Injection 1 started.", null, AuditLevel.Info);
			Assert.Greater(AuditManager.Current.GetCurrentEntryNo(), before);
		}
	}
}
