/*
 * Abstract base that makes each subclass supply its own Dispose.
 */
using System;

namespace GaltaVan.LabAssistant.DataSets.Logger
{
	public abstract class DisposableObject : IDisposable
	{
		#region IDisposable Members

		public abstract void Dispose();

		#endregion
	}
}
