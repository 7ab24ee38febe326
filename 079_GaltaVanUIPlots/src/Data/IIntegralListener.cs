using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Told by an integral interactor how the user's choice of the interval to integrate goes.
	/// </summary>
	public interface IIntegralListener
	{
		void integrationStarted(Point2d origin);
		void integralChanged(Point2d start, Point2d end);
		void integralInvalid();
		void integrationDone(Point2d start, Point2d end);
		void integrationCancelled();
	}
}
