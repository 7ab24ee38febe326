using System;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>The screen that a PlotContainerHelper draws on: invalidation and graphics.</summary>
	public interface IScreenInterface
	{
		void Invalidate();
		void Invalidate(float left, float top, float width, float height);
		void Update();
		HybridGraphics CreateGraphics();
		HybridGraphics CreateMetricsGraphics();
		bool isInitialized();
	}
}
