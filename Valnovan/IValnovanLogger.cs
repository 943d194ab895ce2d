/*
 * Declares a logger that writes lines with a level, plus a shorthand for debug lines.
 */
namespace ValnovanUtil
{
    public interface IValnovanLogger
    {
        void WriteLine(string text, LogLevel level);

        void AppendDebugLine(string text);
    }
}
