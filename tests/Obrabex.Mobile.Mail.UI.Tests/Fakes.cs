/*
 * Minimal implementations of app contracts for the UI tests. The two model fakes are property
 * bags: tests set only what a case needs, and the rest keeps type defaults. The changelog provider
 * always serves one fixed changelog. The navigation service records each target instead of
 * navigating, so assertions can read the sequence afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.UI.Tests
{
    /// <summary>
    /// Every member is a settable auto-property; anything a test leaves unset stays at its default.
    /// </summary>
    internal class FakeAccessRequest : IAccessRequest
    {
        public Guid Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string EmailAddress { get; set; }
        public string DisplayName { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Status and ContainsAccessRequests default to the enum's default value and false. The
    /// background-colour test relies on this for its "quiet" package.
    /// </summary>
    internal class FakeSentPackage : ISentPackage
    {
        public Guid MediaId { get; set; }
        public string MediaLabel { get; set; }
        public DateTime? LastAccessedUtc { get; set; }
        public DateTime? LastUpdatedUtc { get; set; }
        public DateTime RegisteredAtUtc { get; set; }
        public PackageStatus Status { get; set; }
        public PackageProperties Properties { get; set; }
        public bool ContainsAccessRequests { get; set; }
    }

    internal class FakeChangeLogs : IChangeLogProvider
    {
        /// <summary>
        /// Version 2 matches the "Version 2" text in the HTML, which the changelog popup test
        /// searches for.
        /// </summary>
        public int LatestChangeLogVersion => 2;

        /// <summary>
        /// The full list holds exactly one entry, the same one returned as latest.
        /// </summary>
        public IEnumerable<ChangeLog> GetChangeLogs() => new[] { GetLatestChangeLog() };

        public ChangeLog GetLatestChangeLog() => new ChangeLog { Content = "<html><body><p>Version 2</p></body></html>" };
    }

    /// <summary>Records where the view model navigates.</summary>
    internal class RecordingNavigation : INavigationService
    {
        /// <summary>
        /// Targets are added in call order; both overloads funnel into the four-argument one.
        /// </summary>
        public List<string> Paths { get; } = new List<string>();

        public Task<INavigationResult> NavigateAsync(string name) => NavigateAsync(name, null);

        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters) => NavigateAsync(name, parameters, null, true);

        /// <summary>
        /// Only the name is recorded; parameters, modal flag and animation are ignored. The task
        /// completes at once with a null result.
        /// </summary>
        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            Paths.Add(name);
            return Task.FromResult<INavigationResult>(null);
        }

        public Task<INavigationResult> GoBackAsync() => GoBackAsync(null);

        public Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
        {
            // Back navigation is stored as "..", so one list shows forward and back moves in
            // order.
            Paths.Add("..");
            return Task.FromResult<INavigationResult>(null);
        }
    }
}
