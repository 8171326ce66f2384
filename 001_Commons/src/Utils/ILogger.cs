/*
 * Declares logging of messages or exceptions, optionally tagged, and tagged error messages.
 */
namespace Commons.Utils
{
    public interface ILogger
    {
        void Log(string message);

        void Log(string tag, string message);

        void Log(Exception exception);

        void Log(string tag, Exception exception);

        void LogError(string tag, string message);
    }
}
