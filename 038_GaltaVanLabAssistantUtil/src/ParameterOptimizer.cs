/*
 * Tunes a parameter vector with RandomOptimizer.minimize. Its objective pushes each guess to an
 * IParametersSetter, collects fresh datapoints with one stream id and scores them. Datapoints
 * arrive through a DatapointStream registered as a listener on the source. Start runs the
 * minimization on a separate thread, which writes the final guess back into the caller's
 * parameters array. The objective also overwrites that array on each call.
 */
using System;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Optimizes parameters.
	/// </summary>
	public class ParameterOptimizer
	{
		private DatapointStream datapointStream;
		private int idStream;
		private int nNeededIgnores;
		private int nNeededSamples;
		private int nSamplesPerStep;
		private bool minimizeStdDev;
		private IParametersSetter parameterSetter;
		private Function function;
		private double[] parameters;
		private double[] sampleDeltas;

		public ParameterOptimizer(DatapointMulticaster source,
		                          int idStream,
		                          int nNeededIgnores,
		                          int nNeededSamples,
		                          int nSamplesPerStep,
		                          IParametersSetter parameterSetter,
		                          double[] parameters,
		                          double[] sampleDeltas)
		{
			function = new Function ( this );
			datapointStream = new DatapointStream();
			source.addListener(datapointStream);
			this.idStream = idStream;
			this.nNeededIgnores = nNeededIgnores;
			this.nNeededSamples = nNeededSamples;
			this.nSamplesPerStep = nSamplesPerStep;
			this.parameterSetter = parameterSetter;

			minimizeStdDev = false;

			// Both arrays are stored by reference, so the caller sees intermediate and final
			// values in them.
			this.parameters = parameters;
			this.sampleDeltas = sampleDeltas;
		}

		private void run()
		{
			// guess and guessDelta start as copies of parameters and sampleDeltas. minimize works
			// on them, and the final guess is copied back afterwards.
			double[] guess = new double [ parameters.Length ];
			double[] guessDelta = new double [ parameters.Length ];
			for ( int i = 0; i < parameters.Length; i ++ )
			{
				guess [ i ] = parameters [ i ];
				guessDelta [ i ] = sampleDeltas [ i ];
			}

			// Heavy stuff
			RandomOptimizer.minimize(function, guess, guessDelta, nSamplesPerStep);

			for ( int i = 0; i < parameters.Length; i ++ )
			{
				parameters [ i ] = guess [ i ];
			}
		}

		public void Start()
		{
			(new ThreadEx(new ThreadStart(this.run))).Start();
		}

		public void terminate(bool wait)
		{
			datapointStream.terminateStream(wait);
		}


		private class Function :  GaltaVan.Util.StdMath.MinimizedFunction
		{
			private ParameterOptimizer owner;

			internal Function(ParameterOptimizer owner)
			{
				this.owner = owner;
			}

			public double evaluate(double[] guess)
			{
				for ( int i = 0; i < owner.parameters.Length; i ++ )
				{
					owner.parameters [ i ] = guess [ i ];
				}
				owner.parameterSetter.setParameters(owner.parameters);

				int nCollected = 0;
				// After the parameters are set, the first nNeededIgnores matching points are
				// discarded before counting starts.
				int nIgnoresLeft = owner.nNeededIgnores;

				double sum = 0;
				double sum2 = 0;

				// Loops until nNeededSamples points with the chosen id are collected. Points with
				// any other id are skipped and do not count.
				while(nCollected < owner.nNeededSamples)
				{
					DatapointEvent datapointEvent = owner.datapointStream.awaitDatapoint();
					if(datapointEvent.idEvent == owner.idStream)
				  	{
						if(nIgnoresLeft > 0)
						{
							nIgnoresLeft--;
						}
						else
						{
							double datum = datapointEvent.value;
							sum += datum;
							sum2 += datum * datum;
							nCollected++;
						}
					}
				}

				double retVal;

				// minimizeStdDev is set to false in the constructor, so the root-mean-square
				// branch below is the one taken.
				if(owner.minimizeStdDev)
				{
					double deviation = Math.Sqrt(sum2 - sum * sum / nCollected) / (nCollected - 1);
				 
					retVal = deviation;
				}
				else
				{
					// Root mean square of the samples: values 3 and 4 give sqrt((9 + 16) / 2),
					// about 3.54.
					retVal = Math.Sqrt(sum2 / nCollected);
				}

				return retVal;
			}
		}
	}
}
