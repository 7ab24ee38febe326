using System;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	public abstract partial class CachedTableSourceDoubleColumn : TableSourceFunctionalColumn
	{
		private bool isInited;

		private bool m_useCache = true;
		private bool m_parameterChanged = true;
		private bool m_isUpdatePending;
		private bool m_isUpdating;

		/// <summary>
		/// Starts at 1 so a zero cookie in a fresh cookie array never counts as current.
		/// </summary>
		private int parameterCacheCookieCounter = 1;
		private int retrievedParameterCacheCookie;

		private int entryCacheCookieCounter;

		private IDoubleVector timeVector;
		private IDoubleVector sourceVector;

		private object syncRoot = new object();

		protected DataSet SubClassData 
		{ 
			get { return getSubclassData(); } 
		}

		private WaitCallback m_wc_threadPool_Run;
	
		private IParameters m_pendingParameters;
	
		/// <summary>
		/// Each cached value is valid only if its cookie equals retrievedParameterCacheCookie;
		/// bumping the counter invalidates all at once.
		/// </summary>
		private double[] cachedValues = new double [0];
		private int[] cacheCookies = new int [0];

		protected CachedTableSourceDoubleColumn(TableValue source, String sourceColumnName)
			: base(source, sourceColumnName)
		{
			m_wc_threadPool_Run = new WaitCallback(threadPool_Run);
		}

		protected CachedTableSourceDoubleColumn(DataSet data) 
			: base(data)
		{
			m_wc_threadPool_Run = new WaitCallback(threadPool_Run);
		}

		protected CachedTableSourceDoubleColumn(TableSourceFunctionalColumn src) 
			: base(src)
		{
			m_wc_threadPool_Run = new WaitCallback(threadPool_Run);
		}

		/*=
		method {protected void setUseCache(boolean useCache)}
		=*/
		protected bool UseCache
		{
			get { return m_useCache; }
			set
			{
				// Must be fixed before Init, since cache arrays and cookies assume a single mode.
				if(isInited)
					throw new InvalidOperationException("UseCache cannot be changed once the column has been inited");

				m_useCache = value;
			}
		}

		/*=
		method {protected boolean isInited()}
		detail {
		}
		=*/
		protected bool IsInited
		{
			get { return isInited; }
		}

		/*=
		method void Init()
		=*/
		protected virtual void Init()
		{
			isInited = true;
		}

		/*=
		method void StartUp()
		=*/
		protected override void StartUp()
		{
			base.StartUp();

			if(isInited == false)
				Init();

			IParameters parameters = RetrieveParameters();
			CommitParameters(parameters);
		}

		/*=
		method protected .datasets.CachedTableSourceDoubleColumn.IParameters retrieveParameters()
		=*/
		protected virtual IParameters RetrieveParameters()
		{
			IDoubleVector newTimeVector = getSource().getTimeColumn("time");
			IDoubleVector newSourceVector = getSourceVector();

			return new BaseParameters(newTimeVector, newSourceVector, parameterCacheCookieCounter);
		}

		/*=
		method (datasets.CachedTableSourceDoubleColumn.IParameters parameters) protected void commitParameters(.datasets.CachedTableSourceDoubleColumn.IParameters parameters)
		=*/
		protected virtual void CommitParameters(IParameters parameters)
		{
			BaseParameters newParameters = (BaseParameters) parameters;
			
			timeVector = newParameters.TimeVector;
			sourceVector = newParameters.SourceVector;
			retrievedParameterCacheCookie = newParameters.Cookie;
		}

		/*=
		method double double(int index)
		detail {
		}
		=*/
		protected override double this[int index]
		{
			get
			{
				double val;

				lock(syncRoot)
				{
					// Parameters fetched in the background are committed lazily here, under the
					// lock, before any read.
					if(m_pendingParameters != null)
					{
						CommitParameters(m_pendingParameters);
						m_pendingParameters = null;
					}

					if(m_useCache == true)
					{
						if((index >= cacheCookies.Length) || (cacheCookies[index] != retrievedParameterCacheCookie))
						{
							UpdateCacheEntry(index);
						}

						val = cachedValues[index];
					}
					else
						val = CalculateEntry(index, timeVector, sourceVector);
				}

				return val;
			}
		}

		/*=
		method {protected abstract double calculateEntry(int index, datasets.FragmentDataVector timeVector, datasets.FragmentDataVector sourceVector)}
		detail {
		 Calculates the value of this column at row num "index". The column
		 is assumed to begin at entry 0, with values in rows preceeding
		 the beginning being undefined.
		 index - the row (entry) number.
		 timeVector, sourceVector - the timeformals, sourceformals, parameter
		 contents of the "time" and "source" columns.
		}
		=*/
		protected abstract double CalculateEntry(int index, IDoubleVector timeVector, IDoubleVector sourceVector);

		/*=
		method {protected void setCacheEntry(int index, double value)}
		=*/
		protected void SetCacheEntry(int index, double value)
		{
			if(m_useCache == false)
				return;
			
			// The cache is sized to the source vector's capacity, not the row asked for.
			if(index >= cachedValues.Length)
			{
				int sourceCapacity = sourceVector.Capacity;

				if(cachedValues.Length != sourceCapacity)
				{
					cachedValues = MemUtilities.realloc(cachedValues, sourceCapacity);
					cacheCookies = MemUtilities.realloc(cacheCookies, sourceCapacity);
				}
			}

			cachedValues[index] = value;
			cacheCookies[index] = retrievedParameterCacheCookie;
		}

		/*=
		method {protected void updateCacheEntry(int index)}
		=*/
		protected virtual void UpdateCacheEntry(int index)
		{
			// Rows beyond the source count are left uncalculated, so their cache entry stays
			// stale.
			if(index >= sourceVector.Count)
				return;

			double val = CalculateEntry(index, timeVector, sourceVector);
			SetCacheEntry(index, val);
		}

		/*=
		method {protected void pollPendingCommit()}
		detail 
		{
			Subclasses that need to access updated (committed) data should call this method
			to make sure new data is available. This should normally be done if calculateEntry() is
			not explicitly called and data [index] is accessed directly.
		}
		=*/
		protected void PollPendingCommit()
		{
			lock(syncRoot)
			{
				if(m_pendingParameters != null)
				{
					CommitParameters(m_pendingParameters);
					m_pendingParameters = null;
				}
			}
		}

		private void threadPool_Run(object state)
		{
			// Loops until no request arrived during the last fetch, so at most one worker runs and
			// bursts collapse into one fetch.
			while(true)
			{
				lock(syncRoot)
				{
					if(m_isUpdatePending == false)
					{
						m_isUpdating = false;
						break;
					}

					m_isUpdatePending = false;
					m_isUpdating = true;
				}

				// Fetched outside the lock so readers are not blocked while parameters are
				// gathered.
				IParameters parameters = RetrieveParameters();

				lock(syncRoot)
				{
					m_pendingParameters = parameters;
				}

				QueueThoroughUpdate();
			}
		}

		/*=
		method {protected void queueParameterRetrieval()}
		=*/
		protected virtual void QueueParameterRetrieval()
		{
			lock(syncRoot)
			{
				// Each request bumps the counter, so parameters fetched later carry a newer cookie
				// and older cache entries go stale.
				parameterCacheCookieCounter++;

				if(m_isUpdatePending == true)
					return;

				m_isUpdatePending = true;

				if(m_isUpdating == true)
					return;

				ThreadPoolEx.QueueUserWorkItem(m_wc_threadPool_Run);
			}
		}

		/*=
		method {protected void invalidateCache()}
		=*/
		protected void InvalidateCache()
		{
			lock(syncRoot)
			{
				// Skipped while a fetch is pending or outstanding, since its commit will already
				// change the cookie.
				if(m_pendingParameters != null)
					return;

				if(retrievedParameterCacheCookie != parameterCacheCookieCounter)
					return;

				parameterCacheCookieCounter++;
				retrievedParameterCacheCookie = parameterCacheCookieCounter;
			}
		}

		protected override void sourceChanged(ValueChange change)
		{
			base.sourceChanged(change);

			// Appends keep existing cached rows; any other change invalidates the whole cache.
			if(change is TableValue.TableAppendChange)
			{
				if(isOwnerSource() == false)
					setModificationAppend();
			}
			else
			{
				InvalidateCache();

				if(isOwnerSource() == false)
					setModificationThorough();
			}
		}

		protected override void MonitoredChildValueChanged(Value value, ValueChange change)
		{
			base.MonitoredChildValueChanged(value, change);

			QueueParameterRetrieval();
		}

		protected override void writeBlockedValueChangedWriteLocked(Value value, ValueChange change)
		{
			base.writeBlockedValueChangedWriteLocked(value, change);

			QueueParameterRetrieval();
		}

		/*=
		class {public static BaseParameters extends Object}
		{
			FragmentDataVector timeVector
			FragmentDataVector sourceVector

			int cookie
		}
		=*/
		/// <summary>What RetrieveParameters gathers for CommitParameters.</summary>
		public interface IParameters
		{
		}

		protected class BaseParameters : IParameters
		{
			public readonly IDoubleVector TimeVector;
			public readonly IDoubleVector SourceVector;

			internal readonly int Cookie;

			internal BaseParameters(IDoubleVector timeVector, IDoubleVector sourceVector, int cookie)
			{
				this.TimeVector = timeVector;
				this.SourceVector = sourceVector;

				this.Cookie = cookie;
			}
		};

		/*=
		class {public static SuperParameters extends Object}
		{
			CachedTableSourceDoubleColumn.Parameters subParameters
		}
		=*/
		protected class SuperParameters : IParameters
		{
			public readonly IParameters SubParameters;

			public SuperParameters(IParameters subParameters)
			{
				this.SubParameters = subParameters;
			}
		};
	}

}
