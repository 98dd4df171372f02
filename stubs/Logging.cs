// Stand-in for the maker's logging assembly: the error logger the caller hands in.
namespace TELTATRO.Common.Logging
{
	public enum LogMetaData { None }

	public interface IErrorLogger
	{
		void AddToErrorLog(Exception exception, string message, LogMetaData metaData = LogMetaData.None);
	}
}
