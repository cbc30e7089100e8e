namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Severity numbers of RFC 5424, section 6.2.1.
    /// </summary>
    public enum SysLogSeverity
    {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Informational = 6,
        Debug = 7,
    }
}
