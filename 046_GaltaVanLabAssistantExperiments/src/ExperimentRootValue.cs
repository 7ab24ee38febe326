/*
 * Data value of type ExperimentRoot that points at an experiment's root data by its Guid.
 * RegisterType must run before the type is used: it registers the type and pairs it with
 * ExperimentRootReference. Resolve turns the stored id into the client cache's root reference when
 * the experiment is tracked. getValue and setValue carry the id as the experimentId string in the
 * serialized DataSet.
 */
using System;

using GaltaVan.Util;
using GaltaVan.DataSets;
using static GaltaVan.DataSets.WrappedValue;

namespace GaltaVan.LabAssistant.Experiments
{
	public class ExperimentRootValue : DocumentRootValue
	{
		private readonly static DataType type=new WrappedType("ExperimentRoot", typeof(ExperimentRootValue));

		public static void RegisterType()
		{
			DataTypeManager.register(type);
			RootValue.RegisterRootValue(typeof(ExperimentRootValue), typeof(ExperimentRootReference));
		}

		public ExperimentRootValue() : base(type)
		{
		}

		public ExperimentRootValue(RootReference rootReference):
			base(rootReference, type)
		{
			// Only an ExperimentRootReference carries the experiment id this type needs.
			if (!(rootReference is ExperimentRootReference))
				throw new ArgumentException("rootReference must be an ExperimentRootReference", "rootReference");

			this.experimentId=((ExperimentRootReference)rootReference).ExperimentId;
		}

		public ExperimentRootValue(ExperimentRootValue other):
			base(other, type)
		{
			this.experimentId=other.experimentId;
		}

		private Guid experimentId;

		protected override Value cloneMe()
		{
			return new ExperimentRootValue(this);
		}

		public override void Resolve(bool allowUI, bool forceUpdate)
		{
			// Re-resolves when nothing is resolved yet or forceUpdate is set. Clearing first means
			// a failed lookup never leaves the previous reference in place.
			if (this.rootReference == null || forceUpdate)
			{
				this.rootReference=null;
				
				if (this.experimentId != Guid.Empty)
				{
					Experiment experiment=ExperimentTracker.Current.GetExperimentWithId(this.experimentId);
					if (experiment  != null)
					{
						Controllers.ExperimentControllerClientCache controllerClientCache=
							Controllers.ExperimentControllerClientManager.GetClientCache(experiment);
						
						rootReference=controllerClientCache.ExperimentRootReference;
					}
					else
					{
						// Just ignore the reference Id
						experimentId=Guid.Empty;
					}
				}
				// An empty or unknown id, which the else branch has just cleared, falls back to
				// the base resolution.
				if (this.rootReference == null)
				{
					base.Resolve(allowUI, forceUpdate);
				}
			}	
		}

		public override string RootName
		{
			get{
				string rootName=base.RootName;

				return rootName;
			}
		}

		protected override Value getValue()
		{
			DataSet dataSet=(DataSet)base.getValue();

			if (this.rootReference != null)
			{
				if (this.rootReference is ExperimentRootReference)
				{
					Guid experimentId=((ExperimentRootReference)this.rootReference).ExperimentId;
					
					if (experimentId != Guid.Empty)
					{
						dataSet.setString("experimentId", experimentId.ToString());
					}
				}
			}
			else if (this.experimentId != Guid.Empty)
			{
				// With no resolved reference, the stored id is still written, so it survives until
				// a later Resolve.
				dataSet.setString("experimentId", this.experimentId.ToString());
			}
			return dataSet;
		}
		
		protected override void setValue(Value value)
		{
			base.setValue(value);

			try
			{
				// A value that is not a DataSet fails this cast and is rethrown as
				// DataSetException.
				DataSet dataSet=(DataSet)value;

				if (dataSet.exists("experimentId"))
				{
					this.experimentId=new Guid(dataSet.getString("experimentId"));
				}
			}
			catch (InvalidCastException)
			{
				throw new DataSetException();
			}
		}
	}
}
