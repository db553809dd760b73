/*
 * Severity levels ordered from Trace to Fatal; LogMessage sends the member's name, not its number.
 */
namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model
{
    public enum LogLevel : byte
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5
    }
}
