namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// A logger whose messages may carry a details text beside the message.
	/// </summary>
	public interface IDetailedLogger : ILogger
	{
		void Debug(string message, string detailsText);
		void Info(string message, string detailsText);
		void Warn(string message, string detailsText);
		void Error(string message, string detailsText);
		void Fatal(string message, string detailsText);
	}
}
