/*
 * Feeds fixed inputs through the mail UI's value converters and compares what they return.
 * TimeToDisplayTime is called with an explicit reference time. The other converters go through the
 * four-argument Convert used by bindings. Their inputs are either plain models or list-item view
 * models wrapped around the fakes in Fakes.cs. The only shared state is the fixed reference
 * moment; each date test sets the thread's culture itself.
 */
using System;
using System.Globalization;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.UI.Converters;
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;
using Xunit;

namespace Obrabex.Mobile.Mail.UI.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// The converter takes "now" as an argument, so every case is measured from this moment
        /// rather than the clock.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 18, 15, 30, 0, DateTimeKind.Local);

        [Theory]
        [InlineData(0, "09:05")]       // today: the time
        [InlineData(-3, "Tue")]        // this week: the day
        [InlineData(-40, "8 Nov")]     // this year: day and month
        [InlineData(-400, "11/13/2025")] // earlier: the date
        public void TimeToDisplayTime_ShowsTheListDate(int days, string expected)
        {
            // The invariant culture fixes the day and month abbreviations and the short date
            // pattern MM/dd/yyyy, so the expected strings do not depend on the machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The message is at 09:05 on the reference day, moved back by the case's offset. For
            // example, -3 gives 15 Dec 2026 (a Tuesday), -40 gives 8 Nov and -400 gives 13 Nov
            // 2025.
            var time = new DateTime(2026, 12, 18, 9, 5, 0, DateTimeKind.Local).AddDays(days);

            Assert.Equal(expected, TimeToDisplayTime.Convert(time, Now));
        }

        [Theory]
        [InlineData("jane.doe@example.com", "Jane Mary Doe", "JD")]
        [InlineData("jane.doe@example.com", null, "JD")]
        [InlineData("admin@example.com", "", "A")]
        public void MessageRecipientToInitials_TakesFirstAndLastWord(string address, string name, string expected)
        {
            var converter = new MessageRecipientToInitials();

            Assert.Equal(expected, converter.Convert(new MailRecipient(address, name), typeof(string), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void MessageRecipientToInitials_ReadsTheSenderOfAnAccessRequest()
        {
            // The converter also accepts an access-request list item, not just a MailRecipient,
            // and reads the sender from it.
            var request = new AccessRequestListItemViewModel(new FakeAccessRequest { EmailAddress = "bob@example.com", DisplayName = "Bob Smith" });

            Assert.Equal("BS", new MessageRecipientToInitials().Convert(request, typeof(string), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void MessageRecipientToColor_FollowsTheDisplayName()
        {
            var converter = new MessageRecipientToColor();
            // Casts each result to Color so two recipients can be compared directly.
            Color Of(MailRecipient r) => (Color)converter.Convert(r, typeof(Color), null, CultureInfo.InvariantCulture);

            // Same display name with different addresses must give the same colour.
            Assert.Equal(Of(new MailRecipient("a@example.com", "Jane Doe")), Of(new MailRecipient("b@example.org", "Jane Doe")));
            // Same address with different names must give different colours, so the colour is
            // chosen by name and not by address.
            Assert.NotEqual(Of(new MailRecipient("a@example.com", "Jane Doe")), Of(new MailRecipient("a@example.com", "Bob Smith")));
        }

        /// <summary>
        /// A revoked package with access requests gets the request icon, so pending requests win
        /// over status. A package with status None gets no file icon at all.
        /// </summary>
        [Theory]
        [InlineData(PackageStatus.Active, false, "PackageActive.png")]
        [InlineData(PackageStatus.Revoked, false, "PackageRevoked.png")]
        [InlineData(PackageStatus.Expired, false, "PackageExpired.png")]
        [InlineData(PackageStatus.Revoked, true, "PackageAccessRequest.png")]
        [InlineData(PackageStatus.None, false, null)]
        public void PackageStatusIconConverter_ShowsRequestsBeforeStatus(PackageStatus status, bool requests, string expected)
        {
            var package = new SentPackageListItemViewModel(new FakeSentPackage { Status = status, ContainsAccessRequests = requests });

            var icon = new PackageStatusIconConverter().Convert(package, typeof(ImageSource), null, CultureInfo.InvariantCulture);

            // The `as` cast with `?.` turns a null or non-file image source into null, which is
            // what the None case expects.
            Assert.Equal(expected, (icon as FileImageSource)?.File);
        }

        [Fact]
        public void PackageStatusToBackgroundColor_HighlightsPendingRequests()
        {
            // The highlight colour is a settable property; Pink only makes the expected value easy
            // to recognise.
            var converter = new PackageStatusToBackgroundColor { PendingAccessRequestsColor = Color.Pink };
            var waiting = new SentPackageListItemViewModel(new FakeSentPackage { ContainsAccessRequests = true });
            // A fake left at its defaults has ContainsAccessRequests false.
            var quiet = new SentPackageListItemViewModel(new FakeSentPackage());

            Assert.Equal(Color.Pink, converter.Convert(waiting, typeof(Color), null, CultureInfo.InvariantCulture));
            // Without pending requests the background is transparent rather than the highlight
            // colour.
            Assert.Equal(Color.Transparent, converter.Convert(quiet, typeof(Color), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void MailboxFolderToDescription_NamesTheReadersSentPackagesSo()
        {
            // The reader mailbox's Sent Packages folder is of the kind Sent, which the Outbox shares.
            var sentPackages = new TestFolder(null, MailboxFolderType.Sent, "sent", "Sent Packages");

            // The expected text is the folder's own name passed to TestFolder, not a name chosen
            // by its Sent type, which would fit the Outbox as well.
            Assert.Equal("Sent Packages", new MailboxFolderToDescription().Convert(sentPackages, typeof(string), null, CultureInfo.InvariantCulture));
        }
    }
}
