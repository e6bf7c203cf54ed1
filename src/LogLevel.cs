/*
 * Severity tags passed with each message written to the log window.
 */
namespace RevitUniClassWizard
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Success = 4
    }
}
