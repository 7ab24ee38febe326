/*
 * Wraps an experiment as a run sequence operand, with fixed display names, equality based on the
 * wrapped experiment, and data set serialization of the experiment under the key experiment.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Serialization;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.RunSequences {
	[Serializable]
	public class ExperimentSequenceOperand : IRunSequenceOperand, IEquatable<IRunSequenceOperand>, IDataSetSerializable, IDataSetDeserializable {
		private Experiment m_experiment;

		public ExperimentSequenceOperand(Experiment experiment) {
			m_experiment = experiment;
		}

		public Experiment Experiment {
			get { return m_experiment; }
		}

		public string FullName {
			get { return "Experiment"; }
		}

		public string ShortName {
			get { return "Experiment"; }
		}

		public bool Equals(IRunSequenceOperand other) {
			// Only an exact ExperimentSequenceOperand can match. Two operands are equal when their
			// experiments compare equal with the == operator, which includes both being null.
			if ( other != null && other.GetType() == typeof(ExperimentSequenceOperand) ) {
				ExperimentSequenceOperand o = (ExperimentSequenceOperand)other;
				return o.m_experiment == m_experiment;
			} else {
				return false;
			}
		}

		#region IDataSetSerializable Members

		public GaltaVan.DataSets.Value ToDataSet(GaltaVan.DataSets.Serialization.DataSetSerializer serializer) {
			DataSet ds = new DataSet();
			ds.addValue(serializer.SerializeObject(m_experiment), "experiment");
			return ds;
		}

		#endregion

		#region IDataSetDeserializable Members

		public void InitFromDataSet(GaltaVan.DataSets.Serialization.DataSetDeserializer deserializer, GaltaVan.DataSets.Value data, Serialization.SerializableVersion version) {
			DataSet ds = (DataSet)data;
			try {
				// An InvalidOperationException from deserialization is swallowed and m_experiment
				// keeps its previous value. AddCommentAction tolerates a null experiment by
				// skipping it.
				m_experiment = deserializer.Deserialize<Experiment>(ds.getValue("experiment"));
			} catch ( InvalidOperationException ) {
				//OK to have null experiment
			}
		}

		#endregion
	}
}
