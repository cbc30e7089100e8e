/*
 * Syslog layouts named by the "syslogFormat" attribute, read ignoring case.
 */
namespace Obrabex.Common.Diagnostics
{
    public enum SyslogFormat
    {
        RFC5424,
        RFC3164,
    }
}
