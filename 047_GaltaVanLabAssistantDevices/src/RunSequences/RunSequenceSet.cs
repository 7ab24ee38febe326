using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Serialization;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	#region RunSequenceSet

	/// <summary>
	/// Represents a set of run sequences that can run simultaneously.
	/// </summary>
	[SerializableRevision(1)]
	public abstract class RunSequenceSet : ServerSponsoredMbrObject, IDataSetSerializable, IDataSetDeserializable
	{
		Dictionary<SequenceId, RunSequence> m_sequences = new Dictionary<SequenceId, RunSequence>();
		object m_syncRoot = new object();
		EventDispatcher m_sequenceSetChanged = new EventDispatcher();
		EventDispatcher<SequenceEventArgs> m_sequenceChanged = new EventDispatcher<SequenceEventArgs>();

		/// <summary>
		/// Simple class representing the locking/unlocking of the sequence set.
		/// </summary>
		private class ChangeHolder : IDisposable
		{
			private object m_syncRoot;
			internal ChangeHolder(object syncRoot)
			{
				m_syncRoot = syncRoot;
			}

			public void Dispose()
			{
				if (m_syncRoot != null)
					Monitor.Exit(m_syncRoot);
				m_syncRoot = null;
			}
		}

		#region Changing/Viewing

		/// <summary>
		/// Lock the sequence set for changes.
		/// </summary>
		/// <param name="lockSyncRoot">True if the SyncRoot object should be locked.</param>
		/// <returns>An disposable object which unlocks the object for changes.</returns>
		protected internal virtual IDisposable BeginChange(bool lockSyncRoot)
		{
			// The monitor is entered before the holder is built, so disposing the holder is the
			// only way to release it.
			if (lockSyncRoot)
			{
				Monitor.Enter(SyncRoot);
				return new ChangeHolder(SyncRoot);
			}
			else
			{
				return new ChangeHolder(null);
			}
		}

		/// <summary>
		/// Locks the sequence set for read-only operations (gets).
		/// </summary>
		/// <param name="lockSyncRoot">True if the SyncRoot object should be locked.</param>
		/// <returns>An disposable object which unlocks the object for changes.</returns>
		protected internal virtual IDisposable BeginView(bool lockSyncRoot)
		{
			if (lockSyncRoot)
			{
				Monitor.Enter(SyncRoot);
				return new ChangeHolder(SyncRoot);
			}
			else
			{
				return new ChangeHolder(null);
			}
		}

		/// <summary>
		/// True if the sequence set can currently be changed.
		/// </summary>
		public virtual bool CanChange
		{
			get { return true; }
		}

		#endregion

		#region SyncRoot/SyncRoot

		/// <summary>
		/// The object that is used to synchronize access to the objects.
		/// </summary>
		protected internal virtual object SyncRoot
		{
			get { return m_syncRoot; }
		}

		#endregion

		#region ActiveExecutorGroup

		SequenceExecutorSet m_sequenceExecutorSet;

		/// <summary>
		/// The sequence executor that's currently running the sequence (if any).
		/// </summary>
		internal SequenceExecutorSet ActiveExecutorSet
		{
			get { return m_sequenceExecutorSet; }
			set
			{
				// Once set, the executor set can only be cleared to null before another one may be
				// assigned; replacing a non-null with a non-null throws.
				lock (SyncRoot)
				{
					if (value != null && m_sequenceExecutorSet != null)
						throw new InvalidOperationException("Cannot change the ActiveExecutorSet");
					m_sequenceExecutorSet = value;
				}
			}
		}

		#endregion

		#region OperandsProvider - must override

		ISequenceOperandsProvider m_operandsResolverProvider;

		/// <summary>
		/// Creates a suitable operands provider, that will resolve operands that refers to values
		/// in the devices managed by the sequence set.
		/// </summary>
		/// <returns></returns>
		protected abstract ISequenceOperandsProvider CreateOperandsProvider();

		/// <summary>
		/// A provider that can resolve operands in the sequences in the sequence set.
		/// </summary>
		public ISequenceOperandsProvider OperandsProvider
		{
			get
			{
				lock (SyncRoot)
				{
					// Created lazily; if the set is already sponsored, the new provider gets a
					// sponsor too so its lifetime matches the set.
					if (m_operandsResolverProvider == null)
					{
						m_operandsResolverProvider = CreateOperandsProvider();
						if (m_sponsorCount > 0 && m_operandsResolverProvider is ServerSponsoredMbrObject)
							ServerSponsoredMbrObject.AddSponsorTo((ServerSponsoredMbrObject)m_operandsResolverProvider);
					}

					return m_operandsResolverProvider;
				}
			}
		}

		#endregion


		#region Events

		/// <summary>
		/// Fires when a sequence has been added or removed from the sequence set.
		/// </summary>
		public EventHandlerCollection SequenceSetChanged
		{
			get { return m_sequenceSetChanged.Collection; }
		}

		/// <summary>
		/// Fires when a sequence in the set has changed.
		/// </summary>
		public EventHandlerCollection<SequenceEventArgs> SequenceChanged
		{
			get { return m_sequenceChanged.Collection; }
		}

		/// <summary>
		/// Fires the SequenceSetChanged event.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnSequenceSetChanged(EventArgs e)
		{
			m_sequenceSetChanged.Invoke(this, e);
		}

		/// <summary>
		/// Fires the SequenceChanged event.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnSequenceChanged(SequenceEventArgs e)
		{
			m_sequenceChanged.Invoke(this, e);
		}

		#endregion

		#region AddSequence

		/// <summary>
		/// Gets the sequences in the set.
		/// </summary>
		/// <remarks>No order of the sequences returned is guaranteed.</remarks>
		public RunSequence[] GetSequences()
		{
			lock (SyncRoot)
			{
				RunSequence[] sequences = new RunSequence[m_sequences.Count];
				m_sequences.Values.CopyTo(sequences, 0);

				return sequences;
			}

		}

		/// <summary>
		/// Returns the sequence with the specified key.
		/// </summary>
		/// <param name="sequenceKey">The key of the sequence.</param>
		/// <returns>The sequence with the specified key. If no sequence was found <c>null</c>.</returns>
		/// <remarks>This method is primarily intended for the server side.</remarks>
		public RunSequence GetSequence(string sequenceKey)
		{
			lock (SyncRoot)
			{
				foreach (RunSequence seq in m_sequences.Values)
				{
					if (seq.Key == sequenceKey)
						return seq;
				}

				return null;
			}
		}

		/// <summary>
		/// Adds a sequence to a sequence set.
		/// </summary>
		/// <param name="sequence">The sequence to add.</param>
		public void AddSequence(RunSequence sequence)
		{
			if (sequence == null)
				throw new ArgumentNullException("sequence");

			using (BeginChange(true))
			{
				// Adding a sequence whose id is already present is silently ignored, but a
				// different id with an existing key throws.
				if (!m_sequences.ContainsKey(sequence.SequenceId))
				{
					// GetSequence re-enters SyncRoot, which is allowed because Monitor locks are
					// reentrant on the same thread.
					if (GetSequence(sequence.Key) != null)
						throw new InvalidOperationException("A sequence with the specified key has already been added.");

					m_sequences.Add(sequence.SequenceId, sequence);
					OnSequenceSetChanged(EventArgs.Empty);
				}
			 }
		}

		#endregion

		#region RemoveSequence

		/// <summary>
		/// Removes a sequence from the sequence set.
		/// </summary>
		/// <param name="sequence">The sequence to remove.</param>
		public void RemoveSequence(RunSequence sequence)
		{
			if (sequence == null)
				throw new ArgumentNullException("sequence");

			using (BeginChange(true))
			{
				// Events fire only when the set actually changed, and they fire while the lock is
				// still held.
				if (m_sequences.Remove(sequence.SequenceId))
				{
					OnSequenceSetChanged(EventArgs.Empty);
				}
			 }
		}

		#endregion

		#region UpdateSequence

		/// <summary>
		/// Updates a sequence in the sequence set.
		/// </summary>
		/// <param name="updatedSequence">The updated sequence.</param>
		/// <param name="previousRevision">The previous revision of the sequence.</param>
		/// <returns>True if the update was done.</returns>
		public bool UpdateSequence(RunSequence updatedSequence, Guid previousRevision)
		{
			if (updatedSequence == null)
				throw new ArgumentNullException("updatedSequence");

			using (BeginChange(true))
			{
				RunSequence oldSequence;
				if (m_sequences.TryGetValue(updatedSequence.SequenceId, out oldSequence))
				{
					// Optimistic concurrency: the update is rejected unless the caller saw the
					// current revision.
					if (oldSequence.RevisionId != previousRevision)
						return false;

					// An update carrying the same revision id is treated as no change and returns
					// false.
					if (updatedSequence.RevisionId != previousRevision)
					{
						// Validate the sequence that is being updated.
						ValidationErrors validationErrors = updatedSequence.Validate(this.OperandsProvider);
						if (validationErrors != null && validationErrors.HasAnyError)
							return false;

						// Check with the current sequence executor sequence to see if we can 
						//  change the sequence.
						if (m_sequenceExecutorSet != null && 
							!m_sequenceExecutorSet.ValidateSequenceChange(oldSequence, updatedSequence))
						{
							return false;
						}

						// The stored instance is updated in place, so existing references to the
						// old sequence see the new content.
						oldSequence.Assign(updatedSequence, false);

						// The executor is told about the change only after Assign succeeded,
						// matching its earlier ValidateSequenceChange call.
						if (m_sequenceExecutorSet != null)
							m_sequenceExecutorSet.EndSequenceChange(oldSequence);

						OnSequenceChanged(new SequenceEventArgs(oldSequence));

						return true;
					}
				}
			}

			return false;
		}

		#endregion
		
		#region ToDataSet

		/// <summary>
		/// Returns the object that should be serialized when the object is passed
		/// to the remote server.
		/// </summary>
		/// <param name="serializer">The current serializer object.</param>
		/// <returns>The dataset that should be serialized.</returns>
		protected virtual Value ToDataSet(DataSetSerializer serializer)
		{
			// Enumerates while holding SyncRoot.
			DataSet ds = new DataSet();
			VectorValue swv = new VectorValue();
			lock (SyncRoot)
			{
				foreach (RunSequence sw in m_sequences.Values)
				{
					swv.Add(serializer.SerializeObject(sw));
				}
			}
			ds.addValue(swv, "sequences");

			return ds;
		}

		Value IDataSetSerializable.ToDataSet(DataSetSerializer serializer)
		{
			return ToDataSet(serializer);
		}

		#endregion

		#region InitFromDataSet

		/// <summary>
		/// Initializes the instance with the specified dataset.
		/// </summary>
		/// <param name="deserializer">The current deserializer object.</param>
		/// <param name="data">The dataset to initialize with.</param>
		/// <param name="version">The version of the dataset.</param>
		protected virtual void InitFromDataSet(DataSetDeserializer deserializer, Value data, SerializableVersion version)
		{
			DataSet ds = (DataSet)data;
			VectorValue sequences = (VectorValue)ds.getValue("sequences");

			// Deserialization bypasses the constructor and field initializers, so the dictionary,
			// dispatchers and lock object are rebuilt here; later entries with a duplicate id
			// overwrite earlier ones.
			m_sequences = new Dictionary<SequenceId, RunSequence>();

			foreach (Value sw in sequences)
			{
				RunSequence runSeq = deserializer.Deserialize<RunSequence>(sw);

				m_sequences[runSeq.SequenceId] = runSeq;
			}

			m_sequenceSetChanged = new EventDispatcher();
			m_sequenceChanged = new EventDispatcher<SequenceEventArgs>();
			m_syncRoot = new object();
		}

		void IDataSetDeserializable.InitFromDataSet(DataSetDeserializer deserializer, Value data, SerializableVersion version)
		{
			InitFromDataSet(deserializer, data, version);
		}

		#endregion


		#region AddSponsor
		/// <summary>
		/// Reference count of sponsors; the remote sponsor is registered only on the transition
		/// from 0 to 1 and removed on the transition back to 0.
		/// </summary>
		int m_sponsorCount = 0;

		/// <summary>
		/// Adds a sponsor to the sequence set.
		/// </summary>
		public void AddSponsor()
		{
			lock (SyncRoot)
			{
				if (m_sponsorCount == 0)
				{
					ServerSponsoredMbrObject.AddSponsorTo(this);
					if (m_operandsResolverProvider is ServerSponsoredMbrObject)
						ServerSponsoredMbrObject.AddSponsorTo((ServerSponsoredMbrObject)m_operandsResolverProvider);
				}

				m_sponsorCount++;
			}
		}

		/// <summary>
		/// Removes a sponsor form the sequence set.
		/// </summary>
		public void RemoveSponsor()
		{
			lock (SyncRoot)
			{
				// Calls must be balanced with AddSponsor; an extra call drives the count below
				// zero and no further removal happens.
				m_sponsorCount--;
				if (m_sponsorCount == 0)
				{
					ServerSponsoredMbrObject.RemoveSponsorFrom(this);

					if (m_operandsResolverProvider is ServerSponsoredMbrObject)
						ServerSponsoredMbrObject.RemoveSponsorFrom((ServerSponsoredMbrObject)m_operandsResolverProvider);
				}
			}
		}

		#endregion

		#region Validate

		/// <summary>
		/// Validates the sequence set.
		/// </summary>
		/// <returns>Any encountered validation errors.</returns>
		public SerializedValidationErrors Validate()
		{
			ValidationErrors validationErrors = new ValidationErrors();

			// Iterates the dictionary while holding SyncRoot.
			lock (SyncRoot)
			{
				foreach (RunSequence sequence in m_sequences.Values)
				{
					validationErrors.AddSubErrors(sequence, sequence.Validate(OperandsProvider));
				}
			}

			return new SerializedValidationErrors(validationErrors);
		}

		#endregion
		
		/// <summary>
		/// Checks if a sequence is contained in the sequence set.
		/// </summary>
		/// <param name="sequence">The sequence to check for.</param>
		/// <returns>True if the sequence is contained in the sequence set; false otherwise.</returns>
		internal bool Contains(RunSequence sequence)
		{
			lock (SyncRoot)
			{
				return m_sequences.ContainsValue(sequence);
			}
		}
	}

	#endregion
	#region SequenceEventArgs

	/// <summary>
	/// Event args that specifies what/which sequence that changed.
	/// </summary>
	[Serializable]
	public class SequenceEventArgs : EventArgs
	{
		RunSequence m_sequence;

		/// <summary>
		/// Instantiates a new event args object
		/// </summary>
		/// <param name="sequence">The sequence that has changed.</param>
		public SequenceEventArgs(RunSequence sequence)
		{
			m_sequence = sequence;
		}

		/// <summary>
		/// The sequence that has changed.
		/// </summary>
		public RunSequence Sequence
		{
			get { return m_sequence; }
		}
	}

	#endregion
}
