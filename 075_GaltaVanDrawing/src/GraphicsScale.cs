using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// What one drawing unit is: a physical length (a number of millimetres, points, ...) or a
	/// pixel at a resolution. Convert gives a length in those units.
	/// </summary>
	public class GraphicsScale
	{
		private readonly double unitInInches;

		private GraphicsScale(double unitInInches)
		{
			this.unitInInches = unitInInches;
		}

		/// <summary>One drawing unit is <paramref name="scale"/> of <paramref name="unit"/>.</summary>
		public static GraphicsScale FromPhysical(float scale, GraphicsUnit unit)
		{
			return new GraphicsScale(scale * InchesPer(unit));
		}

		/// <summary>One drawing unit is a pixel at <paramref name="pixelsPerInch"/>.</summary>
		public static GraphicsScale FromPixel(float pixelsPerInch)
		{
			return new GraphicsScale(1.0 / pixelsPerInch);
		}

		private static double InchesPer(GraphicsUnit unit)
		{
			switch (unit)
			{
				case GraphicsUnit.Inch: return 1;
				case GraphicsUnit.Millimeter: return 1 / 25.4;
				case GraphicsUnit.Point: return 1 / 72.0;
				case GraphicsUnit.Document: return 1 / 300.0;
				case GraphicsUnit.Display:
				case GraphicsUnit.Pixel:
				case GraphicsUnit.World:
					return 1 / 96.0;
				default: throw new ArgumentException("Unknown unit " + unit);
			}
		}

		/// <summary>A length of <paramref name="size"/> <paramref name="unit"/> in drawing units.</summary>
		public float Convert(float size, GraphicsUnit unit)
		{
			return (float) (size * InchesPer(unit) / unitInInches);
		}
	}
}
