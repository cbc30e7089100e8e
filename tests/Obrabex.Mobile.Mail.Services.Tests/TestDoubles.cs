using System;
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.Services.TestServices;

namespace Obrabex.Mobile.Mail.Services.Tests
{
    /// <summary>The device as the services see it: the app's own test settings, no MAM, notifications counted.</summary>
    internal class TestDevice : IDeviceServices, INotificationHandler
    {
        public IDeviceSettings Settings { get; } = new TestDeviceSettings();
        public IDeviceStorage Storage => null;
        public IDeviceCrypto Crypto => null;
        public IKeyboard Keyboard => null;
        public ICredentialStore Credentials { get; } = new MemoryCredentialStore();
        public IDeviceMessaging Messaging => null;
        public IAttachmentHandler AttachmentHandler => null;
        /// <summary>
        /// Settable because EwsRig assigns a cache rooted in the run's folder after the device is
        /// built.
        /// </summary>
        public IDeviceCache Cache { get; set; }
        public IDeviceInteraction DeviceInteraction => null;
        public IMSALAuthenticationProvider MSALAuthenticationProvider => null;
        public INotificationHandler Notifications => this;
        public IContactStore Contacts => null;
        public IMAMProvider MAMProvider { get; } = new MAMDisabledProvider();

        /// <summary>
        /// One entry per notification asked for, holding its hasGatewayRequests flag, in the order
        /// asked.
        /// </summary>
        public List<bool> NewMessageNotifications { get; } = new List<bool>();

        public void ShowNewMessageNotification(bool hasGatewayRequests) => NewMessageNotifications.Add(hasGatewayRequests);
    }

    internal class TestAnalytics : IAnalyticsEndpoint
    {
        /// <summary>
        /// Events are kept in the order raised; properties may be null when none were given.
        /// </summary>
        public List<(string Name, IDictionary<string, string> Properties)> Events { get; } = new List<(string, IDictionary<string, string>)>();

        public void RaiseEvent(string eventName, IDictionary<string, string> properties = null) => Events.Add((eventName, properties));
    }

    internal class TestLogger : ILogger
    {
        /// <summary>
        /// Discards every log call.
        /// </summary>
        public void Log(LogEventLevel level, EventCode code, string message, Exception error = null, bool sendReport = false, params object[] arguments)
        {
        }
    }
}
