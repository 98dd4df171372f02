// Stand-in for the maker's logging assembly: the error logger interface, and a plain logger that
// writes to standard error.
namespace TELTATRO.Common.Logging
{
	public enum LogMetaData { None }

	public interface IErrorLogger
	{
		void AddToErrorLog(Exception exception, string message, LogMetaData metaData = LogMetaData.None);
	}

	public class StandardErrorLogger : IErrorLogger
	{
		public void AddToErrorLog(Exception exception, string message, LogMetaData metaData = LogMetaData.None)
			=> Console.Error.WriteLine(message + ": " + exception);
	}
}
