/*
 * Holds a two-dimensional array of doubles together with a start time and a time step. NumRows
 * reads dimension 0 of Data and NumColumns reads dimension 1.
 */
namespace GaltaVan.LabAssistant.Analysis.Balance {
	/// <summary>
	/// Represents a two dimensional matrix.
	/// </summary>
	public class SourceMatrix {
		#region Constructors

		public SourceMatrix( double timeStart, double deltaTime, double[ , ] data ) {
			TimeStart = timeStart;
			DeltaTime = deltaTime;
			Data = data;
		}
		
		#endregion // Constructors

		#region Properties

		public readonly double TimeStart;
		public readonly double DeltaTime;
		/// <summary>
		/// Only the field is readonly, so the elements of the array can still be changed. The
		/// constructor stores the array reference exactly as it is passed in.
		/// </summary>
		public readonly double[,] Data;
		public int NumColumns {
			get { return Data.GetLength( 1 ); }
		}
		public int NumRows {
			get { return Data.GetLength( 0 ); }
		}

		#endregion // Properties
	}
}
