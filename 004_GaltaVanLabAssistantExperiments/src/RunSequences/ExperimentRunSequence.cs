using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.Serialization;
using System.Collections.Generic;
using System;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	/// <summary>
	/// Represents a run sequence for an experiment.
	/// </summary>
	[Serializable]
	public class ExperimentRunSequence : RunSequence
	{
		#region Fields

		/// <summary>
		/// Set by every constructor, by Assign and by InitFromDataSet; the controller is always the
		/// one taken from the experiment, or copied along with it, so the two fields stay paired.
		/// </summary>
		private Experiment m_experiment;
		private ExperimentController m_expController;

		#endregion

		#region Construction

		/// <summary>
		/// Creates a new experiment run sequence
		/// </summary>
		/// <param name="experiment">The experiment for which the sequence
		/// is being created.</param>
		/// <param name="key">The database key of the sequence.</param>
		/// <param name="name">The name of the sequence.</param>
		public ExperimentRunSequence( Experiment experiment, string key, string name )
			: base( key, name )
		{
			// The null check must come before base-independent work below, since the controller is
			// read straight from the experiment.
			if ( experiment == null )
			{
				throw new ArgumentNullException( "experiment" );
			}

			m_experiment = experiment;
			m_expController = m_experiment.getController();
		}

		/// <summary>
		/// Creates a copy of an experiment sequence.
		/// </summary>
		/// <param name="other">The sequence to copy</param>
		/// <param name="createNewIds">Whether to also generate new IDs for the sequence items</param>
		protected ExperimentRunSequence( ExperimentRunSequence other, bool createNewIds )
			: base( other, createNewIds )
		{
			// The copy shares the same experiment and controller as the source rather than cloning
			// them; only the base items may get new IDs.
			m_experiment = other.m_experiment;
			m_expController = other.m_expController;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns all capabilities required by PhyDevItems with a given group key
		/// </summary>
		/// <param name="devGroupKey">The group key to use as a filter.</param>
		/// <returns>An array of DeviceCapabilityIds.</returns>
		public DeviceCapabilityId[] GetRequiredCapabilities( string devGroupKey )
		{
			// Used as a set: the bool value is never read, only the keys, so a capability needed
			// by several items appears once in the result.
			Dictionary<DeviceCapabilityId, bool> reqCapList = new Dictionary<DeviceCapabilityId, bool>();

			IRunSequenceOperand[] allOperands = GetAllOperands();
			foreach ( IRunSequenceOperand operand in allOperands )
			{
				AbstractDeviceInterfaceOperand devInterfaceOperand = operand as AbstractDeviceInterfaceOperand;
				// Only device interface operands whose selector equals the group key count; a null
				// or unmatched key simply yields an empty array.
				if ( devInterfaceOperand != null && devInterfaceOperand.IdDevInterfacesSelector == devGroupKey )
				{
					IRunSequenceItem[] operandItems = GetOperandItems( operand );
					foreach ( IRunSequenceItem item in operandItems )
					{
						DeviceSequenceItem devSeqItem = item as DeviceSequenceItem;
						if ( devSeqItem != null )
						{
							DeviceCapabilityId[] requiredCaps = devSeqItem.GetRequiredCapabilities();
							foreach ( DeviceCapabilityId capId in requiredCaps )
							{
								// Skips duplicates, e.g. items needing {A, B} and {B, C} give
								// three entries, not four.
								if ( !reqCapList.ContainsKey( capId ) )
								{
									reqCapList[capId] = true;
								}
							}
						}
					}
				}
			}

			// The order of the returned capabilities follows the dictionary's key order, which
			// callers should not rely on.
			DeviceCapabilityId[] reqCaps = new DeviceCapabilityId[reqCapList.Count];
			reqCapList.Keys.CopyTo( reqCaps, 0 );
			return reqCaps;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// The experiment that this sequence belongs to.
		/// </summary>
		public Experiment Experiment
		{
			get
			{
				return m_experiment;
			}
		}

		/// <summary>
		/// The experiment controller that this sequence belongs to.
		/// </summary>
		public ExperimentController ExperimentController
		{
			get
			{
				return m_expController;
			}
		}

		#endregion

		#region Inherited public methods

		public override void Assign( RunSequence seq, bool ignoreRevision )
		{
			ExperimentRunSequence expSeq = seq as ExperimentRunSequence;
			// Rejects any other sequence type before the base copies anything, so a failed Assign
			// leaves this sequence unchanged.
			if ( expSeq == null )
			{
				throw new ArgumentException( "Can only merge with another ExperimentRunSequence", "seq" );
			}

			base.Assign( seq, ignoreRevision );
			// Read after the base assignment so the experiment and controller always come from the
			// same source sequence.
			m_experiment = expSeq.Experiment;
			m_expController = expSeq.ExperimentController;
		}

		protected override Value ToDataSet( DataSetSerializer serializer )
		{
			Value value = base.ToDataSet( serializer );
			DataSet data = ( DataSet )value;

			// Stored under the key "experiment", which InitFromDataSet reads back; both must
			// change together.
			data.addValue( serializer.SerializeObject( m_experiment ), "experiment" );

			return value;
		}

		protected override void InitFromDataSet( DataSetDeserializer deserializer, Value data, SerializableVersion version )
		{
			base.InitFromDataSet( deserializer, data, version );

			DataSet setData = ( DataSet )data;

			// If the experiment cannot be deserialized, the exception is swallowed and the fields
			// keep their previous values, which may be null for a fresh instance.
			try
			{
				m_experiment = deserializer.Deserialize<Experiment>( setData.getValue( "experiment" ) );
				// The controller is not serialized; it is always recreated from the loaded
				// experiment.
				m_expController = m_experiment.getController();
			}
			catch ( InvalidOperationException )
			{
			}
		}

		public override RunSequence Clone( bool createNewIds )
		{
			return new ExperimentRunSequence( this, createNewIds );
		}

		#endregion
	}
}
