/*
 * Serves HTML changelog pages from embedded resources named by version number, from the latest
 * version down to 1. Fetching the latest changelog also records that version as viewed in device
 * settings, so reading it has a side effect.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;

namespace Obrabex.Mobile.Mail.Services
{
    public class MailChangeLogProvider : IChangeLogProvider
    {
        const string ChangelogsPath = "Obrabex.Mobile.Mail.Common.Resources.Changelogs";
        private readonly IDeviceServices _deviceServices;
        private readonly IResourceLoader _resourceLoader;

        public MailChangeLogProvider(IDeviceServices deviceServices, IResourceLoader resourceLoader)
        {
            _deviceServices = deviceServices;
            _resourceLoader = resourceLoader;
        }

        public int LatestChangeLogVersion => 1;

        public IEnumerable<ChangeLog> GetChangeLogs()
        {
            var changeLogs = new List<ChangeLog>();
            // Counts down from the latest version, so the newest comes first; with
            // LatestChangeLogVersion at 1 the list holds only Changelog.1.html.
            for (var i = LatestChangeLogVersion; i > 0; i--)
            {
                changeLogs.Add(new ChangeLog { Content = _resourceLoader.LoadTextContent($"{ChangelogsPath}.Changelog.{i}.html") });
            }

            return changeLogs;
        }

        public ChangeLog GetLatestChangeLog()
        {
            // save as last changelog viewed
            _deviceServices.Settings.SetViewedChangelogVersion(LatestChangeLogVersion);

            // get content
            var content = _resourceLoader.LoadTextContent($"{ChangelogsPath}.Changelog.{LatestChangeLogVersion}.html");

            return new ChangeLog { Content = content };
        }
    }
}
