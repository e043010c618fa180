/*
 * Output always prints error and message; warning and info only in verbose mode.
 */
namespace SpiderSync
{
    enum MessageType
    {
        error,
        warning,
        info,
        message
    }
}
