using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// Describes how often a wizard page has been reached
	/// (and left).
	/// </summary>
	[Serializable]
	public class WizardPageInfo
	{
		private AbsTime m_lastReached;
		/// <summary>
		/// Null until the page has been left once.
		/// </summary>
		private AbsTime? m_lastLeft;
		private int m_hitCount;
		private bool m_isActive;

		internal WizardPageInfo(AbsTime lastReached, AbsTime? lastLeft, int hitCount, bool isActive)
		{
			this.m_lastReached = lastReached;
			this.m_lastLeft = lastLeft;
			this.m_hitCount = hitCount;
			this.m_isActive = isActive;
		}

		/// <summary>
		/// The times, this page has been reached (started) in total.
		/// Only the latest start is stored, though.
		/// </summary>
		public int HitCount
		{
			get { return m_hitCount; }
		}

		/// <summary>
		/// The last time this page has been reached.
		/// </summary>
		public AbsTime LastReached
		{
			get { return m_lastReached; }
		}

		/// <summary>
		/// The last time this page has been left.
		/// </summary>
		public AbsTime? LastLeft
		{
			get { return m_lastLeft; }
		}

		/// <summary>
		/// Whether the page is currently shown, i.e. has been reached
		/// and not yet left.
		/// </summary>
		public bool IsActive {
			get { return this.m_isActive; }
		}
	}
}
