/*
 * Names the two parts of a syslog event: header and msg.
 */
namespace Obrabex.Common.Diagnostics
{
    public enum SyslogMessagePart
    {
        Header,
        Msg,
    }
}
