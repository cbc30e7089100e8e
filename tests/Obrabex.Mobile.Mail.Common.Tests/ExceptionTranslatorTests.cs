/*
 * Checks how the exception translator turns errors into user messages. Connection and timeout
 * errors give the offline text, NotImplementedException gives its own text, and anything else
 * gives the fallback the caller passes. A localizer that wraps text in brackets shows that each
 * result goes through localization.
 */
using System;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Prism.DryIoc;
using Prism.Ioc;
using Xunit;

namespace Obrabex.Mobile.Mail.Common.Tests
{
    public class ExceptionTranslatorTests
    {
        private const string Offline = "There was an error communicating with the remote server. Your device could be offline or the server could be experiencing difficulties.";

        private class BracketLocalizer : IStringLocalizer
        {
            public string Localize(string text) => "[" + text + "]";
        }

        public static TheoryData<Exception, string> Cases => new TheoryData<Exception, string>
        {
            { new ConnectionException("no route"), Offline },
            { new TimeoutException(), Offline },
            { new NotImplementedException(), "Not implemented yet!" },
            { new InvalidOperationException("internal detail"), "Failed to open message" }
        };

        [Theory]
        [MemberData(nameof(Cases))]
        public void TurnsServiceErrorsIntoLocalizedUserMessages(Exception error, string expected)
        {
            var container = new DryIocContainerExtension();
            container.RegisterInstance(typeof(IStringLocalizer), new BracketLocalizer());
            // Current is exercised with the global ContainerLocator pointing at this container.
            // The locator is reset in finally so the registration cannot leak into other tests,
            // even when the assertion fails.
            ContainerLocator.SetContainerExtension(() => container);
            try
            {
                Assert.Equal("[" + expected + "]", ExceptionTranslator.Current.ToUIMessage(error, "Failed to open message"));
            }
            finally
            {
                ContainerLocator.ResetContainer();
            }
        }
    }
}
