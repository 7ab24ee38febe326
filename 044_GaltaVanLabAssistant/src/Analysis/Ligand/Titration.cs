using System;

namespace GaltaVan.LabAssistant.Analysis.Ligand {
	/// <summary>
	/// Container class for titration information
	/// 
	/// </summary>

	public class Titration {

		// Number of injections
		private int nInjections;

		// Volumes injected
		private double[] volumes;

		// Durations
		private double[] durations;

		// Constructors
		/// <summary>
		/// Constructor for ProtFitFrame. The injections are well seperated.
		/// 
		/// </summary>
		/// <param name="volumes">The injected volumes</param>
		public Titration(double[] volumes) {
			// The array is kept by reference, not copied. A null array throws
			// NullReferenceException here.
			this.volumes = volumes;
			this.nInjections = volumes.Length;		
		}
		/// <summary>
		/// Durations line up one to one with volumes. For example, 3 volumes need exactly 3
		/// durations, or the constructor throws. If built from volumes only, Durations stays null.
		/// </summary>
		public Titration(double[] volumes, double[] durations) : this(volumes) {
			this.durations = durations;
	
			if(durations.Length!=NumInjections) {
				throw new ArgumentException("Number of injections and number of durations must match");
			}
		}
		/// <summary>
		/// Returns the number of injections
		/// 
		/// </summary>
		/// <returns>The number of injections</returns>
		public int NumInjections {
			get { return nInjections; }
		}

		/// <summary>
		/// Returns the injected volumes
		/// 
		/// </summary>
		/// <returns>The injected volumes</returns>
		public double[] Volumes {
			get { return volumes; }
		}

		/// <summary>
		/// Returns the durations
		/// 
		/// </summary>
		/// <returns>The durations</returns>
		public double[] Durations {
			get { return durations; }
		}
	}
}
