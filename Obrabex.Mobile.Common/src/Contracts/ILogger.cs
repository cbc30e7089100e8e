using System;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public enum LogEventLevel
  {
    /// <summary>
    /// Anything and everything you might want to know about
    /// a running block of code.
    /// </summary>
    Information = 0,

    /// <summary>
    /// Something that might not fail and may be a problem.
    /// </summary>
    Warning = 1,

    /// <summary>
    /// Indicates an unexpected error has occurred.
    /// </summary>
    Error = 2,

    /// <summary>
    /// The most detailed logging such as each statement of code. Should be disabled before shipping
    /// </summary>
    Debug = 3,
  }

  public interface ILogger
  {
    void Log(LogEventLevel level, EventCode code, string message, Exception error = null, bool sendReport = false, params object[] arguments);
  }
}
