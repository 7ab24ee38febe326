/*
 * Smooths an evenly spaced series: the private Filterer fits a polynomial of degree polyDegree to
 * windows of windowWidth samples whose starts are a fixed stepping apart. It then rebuilds each
 * output sample as a weighted sum of nearby fits evaluated at that sample. The weights come from
 * an IntegralSplineWeight over a SmoothBumpFunction, given the sample's distance from a window's
 * middle in units of steps. All work happens in the Filterer constructor, so both Filter calls
 * build a fresh Filterer and just read FilteredData.
 */
using System;
using System.Collections;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Util.Filter {
	public class OverlappingPolyFilter : IEquidistantFilter {
		private int windowWidth;
		private int polyDegree;

		public OverlappingPolyFilter( int windowWidth, int polyDegree ) {
			this.windowWidth = windowWidth;
			this.polyDegree = polyDegree;
		}

		public double[] Filter( double[] sourceData ) {
			Filterer filterer = new Filterer( windowWidth, polyDegree, sourceData );
			return filterer.FilteredData;
		}

		public static double[] Filter( int windowWidth, int polyDegree, double[] data ) {
			Filterer filterer = new Filterer( windowWidth, polyDegree, data );
			return filterer.FilteredData;
		}


		public static void Test() {
			double[] data = new double[1000];
			for( int i = 0; i < data.Length; i++ ) {
				double x = i/100.0;
				double y = 1.0 - x + 0.30*x*x - 0.010*x*x*x + 0.001*x*x*x*x;
				data[i] = y;
			}

			double[] filtered = Filter( 100, 4, data );

			double[] err = new double[1000];
			double sqErr = 0;
			for( int i = 0; i < data.Length; i++ ) {
				double diff = filtered[i] - data[i];
				err[i] = diff;
				sqErr += diff*diff;
			}
			Console.WriteLine( "SqErr: " + sqErr );
		}

		private class Filterer {

			int windowWidth;
			int polyDegree;

			double halfWidth;
			int stepping;

			double[][] polynoms;

			double[] filteredData;

			internal Filterer( int windowWidth, int polyDegree, double[] data ) {
				this.windowWidth = windowWidth;
				this.polyDegree = polyDegree;
				halfWidth = windowWidth/2.0;
				// Polynomials start every windowWidth/5 samples, so each point is covered by about
				// five overlapping fits; below a width of 5 they start at every sample.
				stepping = Math.Max( windowWidth/5, 1 );

				// Create polys
				ArrayList polynomList = new ArrayList();
				PolyFitter fitter = new PolyFitter( polyDegree );
				int index = 0;
				while( index + windowWidth <= data.Length ) {
					fitter.BeginFit();
					for( int j = 0; j < windowWidth; j++ ) {
						fitter.Add( j, data[index + j] );
					}
					// Cloned so each stored polynomial is its own array; coefficients are fitted
					// against local x = 0..windowWidth-1, so later evaluation uses offsets from
					// the window start.
					double[] polynom = (double[])fitter.Solve().Clone();
					polynomList.Add( polynom );

					index += stepping;
				}
				polynoms = (double[][])polynomList.ToArray( typeof( double[] ) );


				SmoothBumpFunction f = new SmoothBumpFunction();
				IntegralSplineWeight wf = new IntegralSplineWeight( f );

				filteredData = new double[data.Length];
				for( int i = 0; i < data.Length; i++ ) {
					double x = i;
					int iIndex = i/stepping;

					double val = 0;

					// Blends the six fits starting from this sample's step back five steps.
					// Example with windowWidth 100 (stepping 20, halfWidth 50) and i = 130: iIndex
					// is 6; pIndex 6 is evaluated at offset 10 with weight argument (130-170)/20 =
					// -2, and pIndex 1 at offset 110, past its own window, with argument 3.
					for( int pIndex = iIndex - 5; pIndex <= iIndex; pIndex++ ) {
						int pMidPos = pIndex*stepping;

						double pVal = EvalPolynom( pIndex, i - pMidPos );

						double pStart = pMidPos + halfWidth;
						double pDist = i - pStart;
						double pWeightArg = pDist/stepping;
						double pWeight = wf.GetWeight( pWeightArg, 0 );

						val += pWeight*pVal;
					}
					filteredData[i] = val;
				}
			}


			/// <summary>
			/// Out-of-range indices are moved to the first or last fit while keeping
			/// index*stepping+offset unchanged, so edge samples are extrapolated from the nearest
			/// fit; e.g. stepping 20, index -2, offset 50 (i = 10) becomes index 0, offset 10.
			/// Coefficients are summed in ascending power order.
			/// </summary>
			private double EvalPolynom( int indexPolynom, int offset ) {
				if( indexPolynom < 0 ) {
					offset = offset + (indexPolynom) * stepping;
					indexPolynom = 0;
				}
				else if( indexPolynom >= polynoms.Length ) {
					int diff = (polynoms.Length-1) - indexPolynom;
				    offset = offset - diff*stepping;
					indexPolynom += diff;
				}

				double[] poly = polynoms[indexPolynom];
				double xi = offset;
				double xiTmp = 1;
				double ret = 0;
				for( int i = 0; i < poly.Length; i++ ) {
					ret += poly[i]*xiTmp;
					xiTmp *= xi;
				}

				return ret;
			}

			internal double[] FilteredData {
				get {
					return filteredData;
				}
			}

		}
	}
}
