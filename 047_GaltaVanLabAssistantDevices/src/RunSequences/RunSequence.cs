/*
 * Abstract run sequence: a keyed list of sequence entries with a stable `SequenceId` and a
 * `RevisionId` that is replaced on every reported change. `NotifySequenceChanged` creates a new
 * revision and raises `SequenceChanged` unless `Assign` has suspended notification. `Assign`
 * copies another instance with the same id, skips the work when the revisions already match, and
 * raises one event at the end. The class also reads and writes itself as a `DataSet` and collects
 * operands from its entries.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Collections;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;


namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	[Serializable]
	public abstract class RunSequence : ISequenceEntryContainer, IDataSetSerializable, 
		IDataSetDeserializable
	{
		/// <summary>
		/// Each new instance gets a fresh id. The copy constructor and `Assign` keep it, which is
		/// how copies are matched to their source.
		/// </summary>
		SequenceId m_sequenceId = GaltaVan.LabAssistant.Devices.RunSequences.SequenceId.NewId();
		/// <summary>
		/// Compared in `Assign` to detect that two instances already hold the same content.
		/// </summary>
		private Guid m_revisionId = Guid.NewGuid();

		string m_predefinedSequenceKey;
		string m_key;
		string m_displayName;
		bool m_autoStart;

    SequenceEntryCollection m_entries;

    /// <summary>
    /// Set only while `Assign` runs, so its many changes produce a single event instead of one
    /// each.
    /// </summary>
    private bool m_suspendChangeNotification;

    /// <summary>
    /// Left out of binary serialization, so subscribers are not serialized with the sequence.
    /// </summary>
    [NonSerialized]
    private EventHandler m_sequenceChanged;

    public event EventHandler SequenceChanged
    {
		add { m_sequenceChanged += value; }
		remove { m_sequenceChanged -= value; }
    }

		protected RunSequence() : this(null, null)
		{}

		protected RunSequence(string key, string displayName)
		{
			m_key = key;
			m_displayName = displayName;

      m_entries = new SequenceEntryCollection(this);
		}

		/// <summary>
		/// Keeps the source's sequence id and revision. `createNewIds` only affects how the entries
		/// are copied.
		/// </summary>
		protected RunSequence(RunSequence other, bool createNewIds)
		{
			m_predefinedSequenceKey = other.m_predefinedSequenceKey;
			m_key = other.m_key;
			m_displayName = other.m_displayName;
			m_autoStart = other.m_autoStart;
			m_sequenceId = other.m_sequenceId;
			m_revisionId = other.m_revisionId;

		    m_entries = new SequenceEntryCollection(this, other.m_entries, createNewIds);
		}

		public abstract RunSequence Clone(bool createNewIds);

		public SequenceId SequenceId
		{
			get { return m_sequenceId; }
		}

		public Guid RevisionId
		{
			get { return m_revisionId; }
		}

		public string Key
		{
			get { return m_key; }
		}

		public string DisplayName
		{
			get { return m_displayName; }
		}

		public bool AutoStart
		{
			get { return m_autoStart; }
			set 
      {
        // Assigning the current value changes neither the revision nor fires the event.
        if (m_autoStart != value)
        {
			  m_autoStart = value;
			  NotifySequenceChanged();
        }
      }
		}

	    protected virtual void OnSequenceChanged(EventArgs e)
	    {
		    EventHandler handler = m_sequenceChanged;
		    if (handler != null)
		    {
			    handler(this, e);
		    }
	    }

	    /// <summary>
	    /// The revision changes even while notification is suspended.
	    /// </summary>
	    internal void NotifySequenceChanged()
	    {
		    m_revisionId = Guid.NewGuid();
		    if (!m_suspendChangeNotification)
		    {
			    OnSequenceChanged(EventArgs.Empty);
		    }
	    }

		/// <summary>
		/// Rejects a null sequence or one with a different `SequenceId`. Example: with
		/// `ignoreRevision` false and equal revisions, it returns without changes or events.
		/// Otherwise it copies `AutoStart` and replaces the entries with `Clone(false)` copies.
		/// </summary>
		public virtual void Assign(RunSequence seq, bool ignoreRevision)
		{
			if (seq == null)
			{
				throw new ArgumentNullException("seq");
			}
			if (seq.SequenceId != this.SequenceId)
			{
				throw new ArgumentException("The provided sequence does not have the correct id.", "seq");
			}

			Guid otherRevisionId = seq.RevisionId;
			if (!ignoreRevision && otherRevisionId == this.RevisionId)
			{
				return;
			}

			m_suspendChangeNotification = true;
			try
			{
				this.AutoStart = seq.AutoStart;
				this.Entries.Clear();

				SequenceEntry[] entryClones = new SequenceEntry[seq.Entries.Count];
				seq.Entries.CopyTo(entryClones, 0);
				foreach (SequenceEntry entry in entryClones)
				{
					this.Entries.Add(entry.Clone(false));
				}
			}
			finally
			{
				// Runs even if copying throws. It takes over the source's revision, so a repeat
				// `Assign` from the same source returns early, and it raises exactly one change
				// event.
				m_suspendChangeNotification = false;
				m_revisionId = otherRevisionId;
				OnSequenceChanged(EventArgs.Empty);
			}
		}

		public RunSequence Sequence
		{
			get { return this; }
		}

		public SequenceEntryCollection Entries
		{
			get { return m_entries; }
		}

		/// <summary>
		/// Collects each entry's validation errors under that entry.
		/// </summary>
		public ValidationErrors Validate(ISequenceOperandsProvider operandsProvider)
		{
			ValidationErrors errors = new ValidationErrors();
			foreach (SequenceEntry entry in m_entries)
			{
				errors.AddSubErrors(entry, entry.Validate(operandsProvider));
			}

			return errors;
		}

		#region Dataset handling (new & old)

		/// <summary>
		/// Rebuilds every field from the keys written by `ToDataSet`. `revisionId` is optional:
		/// older data without it keeps the fresh Guid from field initialization.
		/// </summary>
		protected virtual void InitFromDataSet(DataSetDeserializer deserializer,
			Value data, GaltaVan.Serialization.SerializableVersion version)
		{
			DataSet dataSet = (DataSet)data;

			m_predefinedSequenceKey = dataSet.getString("predefinedSequenceKey");
			m_displayName = dataSet.getString("displayName");
			m_key = dataSet.getString("key");
			m_sequenceId = new SequenceId(dataSet.getString("sequenceId"));
			m_autoStart = dataSet.getRawBoolean("autoStart");
			VectorValue vector = (VectorValue)dataSet.getValue("entries");

			m_entries = new SequenceEntryCollection(this);
			foreach (Value entryValue in vector)
			{
				m_entries.Add(deserializer.Deserialize<SequenceEntry>(entryValue));
			}
			if (dataSet.exists("revisionId"))
			{ m_revisionId = new Guid(dataSet.getString("revisionId")); }
		}

		/// <summary>
		/// Key names must stay in step with `InitFromDataSet`. Entries are written as a vector in
		/// list order.
		/// </summary>
		protected virtual Value ToDataSet(DataSetSerializer serializer)
		{
			DataSet dataSet = new DataSet();
			dataSet.setString("predefinedSequenceKey", m_predefinedSequenceKey);
			dataSet.setString("displayName", m_displayName);
			dataSet.setString("key", m_key);
			dataSet.setString("sequenceId", m_sequenceId.ToString());
			dataSet.setString("revisionId", m_revisionId.ToString());
			dataSet.setBoolean("autoStart", m_autoStart);

			VectorValue vector = new VectorValue();
			foreach (SequenceEntry entry in m_entries)
			{
				vector.Add(serializer.SerializeObject(entry));
			}
			dataSet.addValue(vector, "entries");
			return dataSet;
		}

    #endregion

    #region IDataSetSerializable Members

    /// <summary>
    /// The explicit interface members forward to the protected virtual methods, so subclasses can
    /// extend serialization.
    /// </summary>
    GaltaVan.DataSets.Value IDataSetSerializable.ToDataSet(DataSetSerializer serializer)
		{
			return ToDataSet(serializer);
		}

		#endregion

		#region IDataSetDeserializable Members

		void IDataSetDeserializable.InitFromDataSet(DataSetDeserializer deserializer,
			GaltaVan.DataSets.Value data, GaltaVan.Serialization.SerializableVersion version)
		{
			this.InitFromDataSet(deserializer, data, version);
		}

		#endregion		

	  /// <summary>
	  /// Removes duplicates by reference identity, not `Equals`. Two distinct operand objects that
	  /// compare equal both appear, but an operand shared by several entries appears once.
	  /// </summary>
	  public IRunSequenceOperand[] GetAllOperands()
	  {
		  Dictionary<IRunSequenceOperand, bool> operands = new Dictionary<IRunSequenceOperand, bool>(
			  GaltaVan.Util.ReferenceComparer<IRunSequenceOperand>.Comparer);

		  foreach (SequenceEntry entry in Entries)
		  {
			  IRunSequenceOperand[] entryOperands = entry.GetAllOperands();
			  foreach (IRunSequenceOperand operand in entryOperands)
			  {
				  if (!operands.ContainsKey(operand))
				  {
					  operands[operand] = true;
				  }
			  }
		  }

		  IRunSequenceOperand[] result = new IRunSequenceOperand[operands.Count];
		  operands.Keys.CopyTo(result, 0);
		  return result;
	  }

	  /// <summary>
	  /// Does not remove duplicates. Items are appended entry by entry, in entry order.
	  /// </summary>
	  public IRunSequenceItem[] GetOperandItems(IRunSequenceOperand operand)
	  {
		  List<IRunSequenceItem> seqItems = new List<IRunSequenceItem>();
		  foreach (SequenceEntry entry in Entries)
		  {
			  seqItems.AddRange(entry.GetOperandItems(operand));
		  }
		  return seqItems.ToArray();
	  }
  }

	public class TaSlaveSequence : RunSequence
	{
	  /// <summary>
	  /// The given name becomes the `Key`, and the display name is a fixed type label.
	  /// </summary>
	  internal TaSlaveSequence(string name) : base(name, "TaSlaveSequence")	  {	  }

		public override RunSequence Clone(bool createNewIds)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}

	public class TaMasterSequence : RunSequence
	{
	  /// <summary>
	  /// Same pattern as the slave sequence: the name is the `Key`, with a fixed display label.
	  /// </summary>
	  internal TaMasterSequence(string name) : base(name, "TaMasterSequence")	  {	  }

		public override RunSequence Clone(bool createNewIds)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}

}
