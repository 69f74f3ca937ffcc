/*
 * Three log categories in declaration order: Message, Warning, Error.
 */
namespace SyroTix.Utility
{
    /**
     * Log types
     */
    internal enum LogType
    {
        Message,
        Warning,
        Error
    }
}
