using System;
using System.Text;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Adapts a list of positional data DataSet into a PlotDataArray (one array can be either x or y).
	/// </summary>
	public class EventVectorPlotDataArray: RelativeCoordPlotDataArray, ValueSubscriber, IEventListener
	{
		/// <summary>
		/// Determines whether the coordinate of each data point is the x or y coordinate.
		/// </summary>
		public enum Axis { X, Y };
		
		protected RootedValue vectorReference;
		protected VectorValue vector;
		readonly Axis m_coordAxis;
		readonly string  m_coordColumnKey;
		protected int nReferences=0;
		protected PlotDataType [] dataTypes;
		AcquiredLock acquiredLock;

		/// <summary>
		/// Creates a new instance, using default x coordinate values (assumed to be stored as "time"
		/// in data set).
		/// </summary>
		/// <param name="vector"></param>
		public EventVectorPlotDataArray(VectorValue vector): 
			this(vector, Axis.X, "time") {}


		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public EventVectorPlotDataArray(VectorValue vector, Axis coordAxis,
			string coordColumnKey) : base(vector)
		{
			this.vector = vector;
			m_coordAxis = coordAxis;
			m_coordColumnKey=coordColumnKey;

			if(vector==null)
				throw new ArgumentException("vector must not be null");

			// Runs before dataTypes is assigned, so DataChanged must not depend on getDataTypes.
			DataChanged();

			PlotDataType coordDataType = coordAxis==Axis.Y?PlotDataType.Y:PlotDataType.X;
			dataTypes = new PlotDataType[] { coordDataType, PlotDataType.Label};
		}

		/// <summary>
		/// Creates a new instance, using default x coordinate values (assumed to be stored as "time"
		/// in data set).
		/// </summary>
		/// <param name="vectorReference"></param>
		public EventVectorPlotDataArray(RootedValue vectorReference): 
			this(vectorReference, Axis.X, "time") {}

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public EventVectorPlotDataArray(RootedValue vectorReference, Axis coordAxis,
			string coordColumnKey) : base(vectorReference.Value)
		{
			// The base class gets vectorReference.Value, so a null reference throws before the
			// null check below, which only catches a null Value.
			SetExternalValue(vectorReference);
			vector = (VectorValue)vectorReference.Value;
			m_coordAxis = coordAxis;
			m_coordColumnKey=coordColumnKey;

			if(vector==null)
				throw new ArgumentException("vector must not be null");

			DataChanged();

			PlotDataType coordDataType = coordAxis==Axis.Y?PlotDataType.Y:PlotDataType.X;
			dataTypes = new PlotDataType[] { coordDataType, PlotDataType.Label};
		}

		/// <summary>
		/// Whether the specified axys is the time axis for this instance.
		/// </summary>
		protected override bool IsAxisTimeAxis(AxisType axisType)
		{
			if(axisType != AxisType.XBottom && axisType != AxisType.YLeft)
				return false;

			// A value no real axis has, used when m_coordAxis is neither X nor Y, so the
			// comparison below then fails.
			AxisType expectedAxis=unchecked((AxisType)(-1));
			if(m_coordAxis == Axis.X){
				expectedAxis=AxisType.XBottom;
			}
			else if(m_coordAxis == Axis.Y) {
				expectedAxis=AxisType.YLeft;
			}

			if(axisType != expectedAxis)
				return false;

			// The time-axis treatment applies only when the coordinate column is "time".
			return m_coordColumnKey=="time";
		}

		/// <summary>
		/// Lock the underlying structure.
		/// </summary>
		protected override void doLock() {
			base.doLock();
			// Read lock kept until doUnlock; doUnlock assumes doLock has run, otherwise
			// acquiredLock is null.
			acquiredLock=
				vector.Lock(1); 
			// aquire a read-only lock to keep other
			// threads from changing the data while we are reading it
		}

		/// <summary>
		/// Unlock the underlying structure.
		/// </summary>
		protected override void doUnlock() {
			acquiredLock.Unlock();
		}
		
		public void initialValue(Value value) {
		}

		public void valueChangedWriteLocked(Value value,
			ValueChange valueChange, AbsTime time) {
			if(valueChange is VectorValue.VectorValueChange) {
				VectorValue.VectorValueChange vectorValueChange =
					(VectorValue.VectorValueChange)valueChange;
				// Appends only need incremental handling, while any other change makes the whole
				// array reload.
				if (vectorValueChange.append) {
					DataAppended();					
				} else {
					DataChanged();
				}
			} else {
				DataChanged();
			}

		}

		public void valueChanged(Value value,
			ValueChange valueChange, AbsTime absTime) {
		}

		public override int getNumData() {
			return vector.Count;
		}


		/// <summary>
		/// Retrieve the x or y coordinate as well as associated annotations (label) for the specified chart data point.
		/// </summary>
		/// <param name="pos">The index of the chart data point</param>
		/// <param name="plotData">An uninitialized PlotData to be filled with the coordinate and label</param>
		/// <returns>Always false.</returns>
		public override bool getDataAt(int pos, PlotData plotData) {

			Value val = vector[pos];
			// An element that is not a DataSet gives a NaN point with no label instead of an
			// exception.
			if(! (val is DataSet)) {
				plotData.entries[0].val = Double.NaN;
				plotData.entries[1].data = null;
				return false;
			}
			DataSet ds = (DataSet)val;

			try {
				Double a = ds.getFloat(m_coordColumnKey).doubleValue();
				switch(m_coordAxis) {
				case Axis.X:
					if(m_subtractTimeOriginX) {
						a -= m_timeOriginX;
					}
					break;
				case Axis.Y:
					if(m_subtractTimeOriginY) {
						a -= m_timeOriginY;
					}
					break;
				}

				plotData.entries[0].val = a;

				String label = null;

				if(ds.exists("description"))
					label=ds.getString("description");

				// The PolyMarker class, which is presently used for example in EventVector sometimes
				// contains a 'text' key with editable and searchable notes by the user
				if(ds.exists("text"))
					label=ds.getString("text");

				
				// Fallback label such as Type(key=value,...), listing every field except the
				// coordinate column. Float and string values are written out; other types leave a
				// bare "key=".
				if(label == null) {
					StringBuilder labelBuilder = new StringBuilder();
					
					String type = ds.getType().Name;
					if(type!=null) {
						labelBuilder.Append(type);
						labelBuilder.Append('(');
					}

					KeyEnumerator keyEnumerator = ds.enumerateKeys();
					bool first = true;
					while(keyEnumerator.hasMoreKeys()) {
						String key = keyEnumerator.nextKey();
						

						if(!key.Equals(m_coordColumnKey)) {
							Value value = ds.getValue(key);
							if(!first)
								labelBuilder.Append(',');
							first=false;
							labelBuilder.Append(key);
							labelBuilder.Append('='); 
							
							if(value is FloatValue) {
								FloatValue fl = (FloatValue)value;
								double floatVal =fl.Get().Value;
								NumberConvert.DoubleToString(floatVal, "###e", labelBuilder);
							}
							if(value is StringValue) {
								labelBuilder.Append('"');
								labelBuilder.Append(((StringValue)value).Get());
								labelBuilder.Append('"');
							}
						}
					}
					if(type!=null) {
						labelBuilder.Append(')');
					}
				
					label =labelBuilder.ToString();
				}
				plotData.entries[1].data = label;
			} catch(DataSetException) {
				plotData.entries[0].val = Double.NaN;
				plotData.entries[1].data = null;
			}
			return false;
		}

		protected override void OnActiveChanged(EventArgs e)
		{
			base.OnActiveChanged (e);

			// The subscription follows Active, so change notifications arrive only while the array
			// is active.
			if(Active)
				vector.subscribe(this);
			else
				vector.unSubscribe(this);

		}

		/// <summary>
		/// Returns the kinds of data provided.
		/// </summary>
		/// <returns></returns>
		public override PlotDataType [] getDataTypes() {
			return dataTypes;
		}

		/// <summary>
		/// This is a package internal function which returns the underlying VectorValue. This function
		/// should not be called by users of the API, which should use the RootedValue interface to gain
		/// access to the VectorValue.
		/// </summary>
		/// <returns></returns>
		public VectorValue  GetVector() {
			return vector;
		}

		/// <summary>
		/// This is a package internal function which returns the underlying RootedValue. This function
		/// should not be called by users of the API, which should use the RootedValue interface to gain
		/// access to the VectorValue.
		/// </summary>
		/// <returns></returns>
		public RootedValue  GetExternalVectorValue() {
			return vectorReference;
		}

		public string CoordColumnKey {
			get {
				return m_coordColumnKey;
			}
		}
	}
}
