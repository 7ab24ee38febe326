/*
 * Run sequence action that adds a comment to experiments. It holds its experiment operands plus
 * the controllers of those experiments, which AddCommentActionExecutor reads through
 * GetControllers to add the comment text from AddCommentActionSettings. ToDataSet writes only the
 * operands, and InitFromDataSet rebuilds the controller list from them, so the constructors and
 * deserialization keep both in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Serialization;

using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments.Controllers;
namespace GaltaVan.LabAssistant.Experiments.RunSequences {
	/// <summary>
	/// A run sequence action that adds a comment to an experiment.
	/// </summary>
	[Serializable]
	public class AddCommentAction : RunSequenceItem, IAction {
		#region Private variables

		private ReadOnlyCollection<IRunSequenceOperand> m_operands;
		private ExperimentController[] m_experimentControllers;
		#endregion

		#region Constructors and initialization

		/// <summary>
		/// Creates a new instance of the run sequence action that adds a comment to an experiment.
		/// </summary>
		/// <param name="idAction">The action identifier (cannot be null).</param>
		/// <param name="defaultSettings">The initial (default) action settings.</param>
		internal AddCommentAction(SequenceItemId idAction, ExperimentSequenceOperand[] operands, SequenceItemSettings defaultSettings) : 
			base(idAction, Guid.NewGuid()) {

			Settings.Assign(defaultSettings);
			// Operands whose Experiment is null contribute no controller, so the controller array
			// can be shorter than the operand list. For operands A (set), B (null) and C (set), it
			// holds the controllers of A and C in that order. ReadOnlyCollection wraps the passed
			// array without copying it.
			this.m_operands = new ReadOnlyCollection<IRunSequenceOperand>(operands);
			List<ExperimentController> controllers = new List<ExperimentController>();
			for ( int i = 0 ; i < operands.Length ; i++ ) {
				Experiment exp = operands[i].Experiment;
				if ( exp != null ) {
					controllers.Add(exp.getController());
				}
			}
			this.m_experimentControllers = controllers.ToArray();
		}

		private AddCommentAction(AddCommentAction other, bool createNewInstanceId) :
			base(other, createNewInstanceId) {
			// The controller array is cloned shallowly, while the operand collection wraps the
			// other instance's collection, so both actions share the same operand objects.
			m_experimentControllers = (ExperimentController[])other.m_experimentControllers.Clone();
			m_operands = new ReadOnlyCollection<IRunSequenceOperand>(other.m_operands);
		}

		#endregion


		protected override GaltaVan.DataSets.Value ToDataSet(GaltaVan.DataSets.Serialization.DataSetSerializer serializer) {
			DataSet ds = (DataSet)base.ToDataSet(serializer);

			VectorValue operandsValue = new VectorValue();
			// Each operand is cast to ExperimentSequenceOperand, so an operand of another type
			// would throw InvalidCastException here.
			foreach ( ExperimentSequenceOperand op in m_operands ) {
				operandsValue.Add(serializer.SerializeObject(op));
			}
			ds.addValue(operandsValue, "operands");

			return ds;

		}

		protected override void InitFromDataSet(GaltaVan.DataSets.Serialization.DataSetDeserializer deserializer, GaltaVan.DataSets.Value data, Serialization.SerializableVersion version) {
			base.InitFromDataSet(deserializer, data, version);
			DataSet ds = (DataSet)data;

			VectorValue operandsValue = (VectorValue)ds.getValue("operands");
			ExperimentSequenceOperand[] operands = new ExperimentSequenceOperand[operandsValue.Count];
			List<Experiments.Controllers.ExperimentController> controllers = new List<Experiments.Controllers.ExperimentController>();
			int idx = 0;
			foreach ( Value v in operandsValue ) {
				ExperimentSequenceOperand op = deserializer.Deserialize<ExperimentSequenceOperand>(v);
				operands[idx] = op;
				idx++;
				// Operands deserialized without an experiment stay in the operand array but give
				// no controller, as in the constructor.
				if ( op.Experiment != null ) {
					controllers.Add(op.Experiment.getController());
				}								
			}

			m_experimentControllers = controllers.ToArray();
			m_operands = new ReadOnlyCollection<IRunSequenceOperand>(operands);
		}

		#region Overrides and implementation of RunSequenceItem

		protected override SequenceItemSettings CreateSettings() {
			return new AddCommentActionSettings();
		}

		public override string RtfDescription {
			get {
				AddCommentActionSettings settings = (AddCommentActionSettings)Settings;
				string text = settings.Text;
				// Null and empty text both fall back to the generic description.
				if ( text != null && text.Length > 0 ) {
					return string.Format("Adds the comment \"{0}\"", text);
				} else {
					return "Adds a comment";
				}
			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider resolverProvider) {
			AddCommentActionSettings settings = (AddCommentActionSettings)Settings;

			ValidationErrors res = new ValidationErrors();
			if ( settings.Text == null || settings.Text.Length == 0 ) {
				res.AddError("text", "Comment not entered");
			}

			return res;
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId) {
			return new AddCommentAction(this, createNewInstanceId);
		}

		public virtual bool ContentsEquals(IAction other) {
			// Requires the exact same runtime type, and leaves any further equality to
			// RunSequenceItem.ContentsEquals.
			return other != null && other.GetType() == GetType() &&
				base.ContentsEquals((RunSequenceItem)other);
		}
		public override ReadOnlyCollection<IRunSequenceOperand> Operands {
			get { return m_operands; }
		}
		#endregion

		/// <summary>
		/// Returns the internal array itself, not a copy.
		/// </summary>
		internal ExperimentController[] GetControllers() {
			return m_experimentControllers;
		}
	}
}
