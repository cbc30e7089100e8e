/*
 * Checks that MailLogger writes one file into its folder with the level in brackets, the numeric
 * event code, the formatted message and the error's text. It also checks that a message passed
 * without arguments is written unchanged, even when it contains braces.
 */
using System;
using System.IO;
using System.Linq;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Logging;
using Xunit;

namespace Obrabex.Mobile.Mail.Common.Tests
{
    public class MailLoggerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mail-logger-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// Single fails the test unless the logger wrote exactly one file in the folder.
        /// </summary>
        private string ReadLog() => File.ReadAllText(Directory.GetFiles(_folder).Single());

        [Fact]
        public void WritesAnEventWithItsCodeArgumentsAndError()
        {
            new MailLogger(_folder).LogError(CoreLoggingEventCodes.SendMessageFailed, new InvalidOperationException("server said no"), "Failed to send message id:[{0}]", "m1");

            var log = ReadLog();
            Assert.Contains("[Error]", log);
            Assert.Contains(((int)CoreLoggingEventCodes.SendMessageFailed).ToString(), log);
            Assert.Contains("Failed to send message id:[m1]", log);
            Assert.Contains("server said no", log);
        }

        [Fact]
        public void WritesAMessageWithoutArgumentsAsItIs()
        {
            // The braces would read as a format item if the text were formatted; the assertion
            // shows the text is written unchanged.
            new MailLogger(_folder).LogDebug(CoreLoggingEventCodes.SyncEvents, "Payload {\"count\": 1}");

            Assert.Contains("[Debug]", ReadLog());
            Assert.Contains("Payload {\"count\": 1}", ReadLog());
        }
    }
}
