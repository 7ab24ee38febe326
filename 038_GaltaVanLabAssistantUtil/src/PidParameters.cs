namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Class that holds PID gain parameters.
	/// </summary>
	public class PidParameters
	{
		/// <summary>
		/// Proportional gain.
		/// </summary>
		public double p;

		/// <summary>
		/// Integral gain.
		/// </summary>
		public double i;

		/// <summary>
		/// Differential gain.
		/// </summary>
		public double d;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="p">Proportional gain.</param>
		/// <param name="i">Integral gain.</param>
		/// <param name="d">Differential gain.</param>
		public PidParameters(double p, double i, double d)
		{
			// Fields are public and can change after construction; readers see the current gains
			// without any copy.
			this.p = p;
			this.i = i;
			this.d = d;
		}

		/// <summary>
		/// Parameters less constructor. Defaults all gains to zero.
		/// </summary>
		public PidParameters()
		{
		}

		/// <summary>
		/// Sets the gain parameters.
		/// </summary>
		/// <param name="p">Proportional gain.</param>
		/// <param name="i">Integral gain.</param>
		/// <param name="d">Differential gain.</param>
		public void Set(double p, double i, double d)
		{
			this.p = p;
			this.i = i;
			this.d = d;
		}
	}
}
