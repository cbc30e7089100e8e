/*
 * Runs the app's ESI services against the one server that the class fixture starts and shares
 * across every test here. Most tests get a freshly signed-in App from F for each user, so no
 * tokens or cached package keys carry over between them. The fixture's accounts and their packages
 * stay on the server between tests. Subjects therefore get a random suffix, so a title search
 * finds only the package that test sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib;
using Xunit;

namespace Obrabex.Mobile.ESI.Tests
{
    /// <summary>The app's ESI services against the local ESI server, over HTTPS with the app's certificate checks.</summary>
    public class EsiServerTests : IClassFixture<EsiServerFixture>
    {
        /// <summary>
        /// The shared fixture that holds the server URL, the account emails, the log reader and
        /// message sending.
        /// </summary>
        readonly EsiServerFixture F;

        public EsiServerTests(EsiServerFixture fixture) => F = fixture;

        /// <summary>
        /// Appends the first 8 hex digits of a new GUID, e.g. "Figures 3f2a9c1b", so each title is
        /// unique and SearchSentPackages with Assert.Single matches only that test's package.
        /// </summary>
        static string subject(string text) => text + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public async Task SignInGivesRefreshAndSessionTokensAndAWrongPasswordIsRefused()
        {
            var app = await F.SignedIn(F.Bob);

            Assert.Equal(RefreshTokenStatus.Valid, await app.Tokens.GetRefreshTokenStatus());
            // The session token is made from the Encrypted credentials that SignIn stored, and it
            // is disposed after being parsed.
            using (var token = await app.Tokens.GetSessionToken(await app.Credentials.GetCredentials(CredentialType.Encrypted)))
            {
                var details = TokenDetails.Parse(token);
                // The session token must be of type "Full" and carry the user's email as its
                // username.
                Assert.Equal(("Full", F.Bob), (details.TokenType, details.Username));
            }
            // SignIn overwrites the stored credentials before the refresh token request fails, and
            // the refusal surfaces as a CredentialException with InvalidCredentials.
            var refused = await Assert.ThrowsAsync<CredentialException>(() => app.SignIn(F.Bob, "Wrong-pa55"));
            Assert.Equal(ExceptionCode.InvalidCredentials, refused.ErrorCode);
        }

        [Fact]
        public async Task ARefreshTokenDueForRenewalIsNotTakenForExpiredWhileTheServerIsOutOfReach()
        {
            var app = await F.SignedIn(F.Bob);
            // The refresh token is kept as JSON in the Password of the RefreshToken credentials,
            // so the raw token is taken out of it here.
            var stored = await app.Credentials.GetCredentials(CredentialType.RefreshToken);
            var token = Newtonsoft.Json.JsonConvert.DeserializeObject<PersistentRefreshToken>(stored.Password).Token;
            // halfway through its life (due for renewal), on a device that is offline: nothing listens on port 1
            var offline = new Credentials(F.Bob, Newtonsoft.Json.JsonConvert.SerializeObject(new PersistentRefreshToken(token, DateTime.UtcNow.AddMinutes(-1))), "https://localhost:1/cp/");
            // This replaces the stored refresh token, so the token service works from the one
            // pointing at the unreachable server.
            app.Credentials.SetCredentials(CredentialType.RefreshToken, offline);

            // The error is recorded rather than checked for one type. The test only requires that
            // a renewal that cannot reach the server fails with something other than
            // TokenExpiredException.
            var error = await Record.ExceptionAsync(() => app.Tokens.GetSessionToken(offline));

            Assert.NotNull(error);
            Assert.IsNotType<TokenExpiredException>(error);
        }

        [Fact]
        public async Task PoliciesAreSyncedAndClassificationsListed()
        {
            var app = await F.SignedIn(F.Bob);

            var classifications = await app.Encryption.GetClassifications();

            // The names and their order come from the policies.xml the fixture starts the server
            // with.
            Assert.Equal(new[] { "Public", "Internal", "Confidential", "Restricted" }, classifications.Select(c => c.Name));
            // The Id is lower case while the Name is capitalised, and F.Send takes the Id, e.g.
            // "confidential" or "restricted".
            Assert.Equal("internal", classifications.Single(c => c.IsDefault).Id);
            // A last sync time is set once GetClassifications has run, showing the call synced the
            // policies.
            Assert.NotNull(await app.Encryption.GetLastSyncTime());
        }

        [Fact]
        public async Task MessageIsPreparedRegisteredAndOpenedByARecipient()
        {
            // F.Send has Ann's app prepare and register the message, then rebuilds it as it would
            // reach its recipients.
            var received = await F.Send(subject("Figures"), F.Bob);

            var bob = await F.SignedIn(F.Bob);
            // Bob's new App has no cached key, so opening the message has to get access from the
            // server.
            var opened = await bob.Encryption.DecryptMessage(received);

            Assert.Equal("Quarterly figures attached.", opened.MessageBody.PlainText.Trim());
            // A "confidential" package carries no restrictions.
            Assert.Equal(MessageRestrictions.None, opened.Restrictions);
        }

        [Fact]
        public async Task PolicyNotesOfTheClassificationAreShownAndOpenThePackageOnceAccepted()
        {
            // The "restricted" classification attaches policy notes that must be answered before
            // the package opens.
            var received = await F.Send("restricted", subject("Plans"), new[] { F.Bob });
            var bob = await F.SignedIn(F.Bob);

            // The first open, with no notes accepted, fails with the media id and the ids of the
            // required notes. GetPolicyNotes turns these into notes that can be shown.
            var required = await Assert.ThrowsAsync<PolicyNotesRequiredException>(() => bob.Encryption.DecryptMessage(received));
            var notes = await bob.Encryption.GetPolicyNotes(required.MediaId, required.RequiredPolicyNotes);

            Assert.Equal(new[] { "terms", "passphrase" }, notes.Select(n => n.Id));
            Assert.Equal(("<p>This package is restricted: read it where no one else sees your screen.</br>Forward none of it.</p>", "I agree", false),
                (notes[0].BodyHtml, notes[0].AcceptText, notes[0].IsQuestion));
            Assert.Equal((true, "Passphrase", true), (notes[1].IsQuestion, notes[1].Question, notes[1].UseSystemPasswordChar));
            Assert.StartsWith("Type the passphrase", notes[1].ValidationHint);
            // The passphrase note judges answers itself: "BlueBird" passes and "blue bird" does
            // not.
            Assert.Equal((false, true), (notes[1].IsAnswerAcceptable("blue bird"), notes[1].IsAnswerAcceptable("BlueBird")));
            // The accept strings follow the order of the notes. The terms note takes no answer
            // (null), and the passphrase note takes the answer.
            var opened = await bob.Encryption.DecryptMessage(received, new[] { notes[0].GetAcceptString(null), notes[1].GetAcceptString("BlueBird") });
            Assert.Equal("Quarterly figures attached.", opened.MessageBody.PlainText.Trim());
        }

        [Theory]
        [InlineData(null, "PolicyNoteMustBeAccepted")]
        [InlineData("crow", "PolicyNoteInvalidAnswer")]
        public async Task PackageStaysClosedWithoutTheRightAnswer(string answer, string refusal)
        {
            var received = await F.Send("restricted", subject("Plans"), new[] { F.Bob });
            var bob = await F.SignedIn(F.Bob);
            var required = await Assert.ThrowsAsync<PolicyNotesRequiredException>(() => bob.Encryption.DecryptMessage(received));
            var notes = await bob.Encryption.GetPolicyNotes(required.MediaId, required.RequiredPolicyNotes);

            // With no answer, only the bare "terms" id is sent and the passphrase note is left
            // out. With "crow", a wrong passphrase answer is sent.
            var accepted = answer == null ? new[] { "terms" } : new[] { "terms", notes[1].GetAcceptString(answer) };
            var refused = await Assert.ThrowsAsync<PolicyNotesRequiredException>(() => bob.Encryption.DecryptMessage(received, accepted));
            // The server's refusal is the inner AccessDeniedException, and its sub code tells a
            // missing note apart from a wrong answer.
            Assert.Equal(refusal, ((AccessDeniedException)refused.InnerException).CPFaultSubCode.SubCode);
            // InvalidAnswer is set only in the wrong-answer case.
            Assert.Equal(answer != null, refused.InvalidAnswer);
            // After a refusal, both notes are still listed as required, so they can be shown
            // again.
            Assert.Equal(new[] { "terms", "passphrase" }, refused.RequiredPolicyNotes);
        }

        [Fact]
        public async Task NonRecipientIsRefusedAndItsAccessRequestIsSeenByTheSender()
        {
            var title = subject("Salaries");
            var received = await F.Send(title, F.Bob);

            var eve = await F.SignedIn(F.Eve);
            // Eve is not a recipient, so access is refused. CanRequestAccess is true and MediaId
            // is what RequestAccess takes.
            var refused = await Assert.ThrowsAsync<AccessPackageException>(() => eve.Encryption.DecryptMessage(received));
            Assert.True(refused.CanRequestAccess);
            await eve.Packages.RequestAccess(refused.MediaId, "May I read it?");

            var ann = await F.SignedIn(F.Ann);
            // The unique title makes Ann's search return exactly one package, whose MediaId leads
            // to its access requests.
            var package = Assert.Single((await ann.Packages.SearchSentPackages(0, 10, title)).Packages);
            var request = Assert.Single(await ann.Packages.GetAccessRequests(package.MediaId));
            Assert.Equal((F.Eve, "May I read it?"), (request.EmailAddress, request.Message));
        }

        [Fact]
        public async Task ApprovalAddsTheRequesterAndAnswersTheRequestAndPartialUpdatesKeepTheOtherFields()
        {
            var title = subject("Budget");
            var received = await F.Send(title, F.Bob);
            var eve = await F.SignedIn(F.Eve);
            var refused = await Assert.ThrowsAsync<AccessPackageException>(() => eve.Encryption.DecryptMessage(received));
            await eve.Packages.RequestAccess(refused.MediaId, "May I read it?");

            var ann = await F.SignedIn(F.Ann);
            var package = Assert.Single((await ann.Packages.SearchSentPackages(0, 10, title)).Packages);
            // Eve is appended to the package's current recipient list, so Bob stays and the list
            // has two entries.
            var recipients = package.Properties.Recipients.Append(new MailRecipient(F.Eve, "Eve")).ToArray();
            // as the access requests tab approves: the recipients and the valid range only
            var approved = await ann.Packages.UpdatePackageProperties(package.MediaId, new PackageProperties { Recipients = recipients });
            // This second update sets only Subject, and the asserts below show the fields left
            // unset keep their values.
            var renamed = await ann.Packages.UpdatePackageProperties(package.MediaId, new PackageProperties { Subject = title + " v2" });

            // Adding the requester as a recipient also clears her pending access request.
            Assert.Empty(await ann.Packages.GetAccessRequests(package.MediaId));
            // The first update left the subject and classification as they were, and the recipient
            // list holds Bob and Eve.
            Assert.Equal((title, "Confidential", 2), (approved.Properties.Subject, approved.Properties.ClassificationName, approved.Properties.Recipients.Length));
            Assert.Equal((title + " v2", "Confidential", 2), (renamed.Properties.Subject, renamed.Properties.ClassificationName, renamed.Properties.Recipients.Length));
            // Eve can now open the message; an exception here would fail the test.
            await eve.Encryption.DecryptMessage(received);
        }

        [Fact]
        public async Task PackageIsFoundRevokedAndRefusedAfter()
        {
            var title = subject("Contract");
            var received = await F.Send(title, F.Bob);

            var ann = await F.SignedIn(F.Ann);
            var package = Assert.Single((await ann.Packages.SearchSentPackages(0, 10, title)).Packages);
            Assert.Equal(1, await ann.Packages.GetTotalSearchCount(title));
            // SetPackageStatus returns the updated package, whose status now reads Revoked.
            Assert.Equal(PackageStatus.Revoked, (await ann.Packages.SetPackageStatus(package.MediaId, PackageStatus.Revoked)).Status);

            var bob = await F.SignedIn(F.Bob);
            var refused = await Assert.ThrowsAsync<AccessPackageException>(() => bob.Encryption.DecryptMessage(received));
            // Unlike the non-recipient case, a revoked package cannot be requested.
            Assert.False(refused.CanRequestAccess);
        }

        [Fact]
        public async Task AuditLogListsTheAccessesOfAPackage()
        {
            var title = subject("Minutes");
            var received = await F.Send(title, F.Bob);
            var bob = await F.SignedIn(F.Bob);
            // Bob opening the message is what adds the Opened event to the audit log.
            await bob.Encryption.DecryptMessage(received);

            var ann = await F.SignedIn(F.Ann);
            var id = Assert.Single((await ann.Packages.SearchSentPackages(0, 10, title)).Packages).MediaId;
            var events = (await ann.Packages.GetAuditEvents(id, 0, 10)).ToList();

            // The log lists Bob's opening before the Updated event, and the total count agrees
            // with the two events.
            Assert.Equal(new[] { EventType.Opened, EventType.Updated }, events.Select(e => e.EventType));
            // "Bob Tester" is the name App.Registration gave the account when the fixture
            // registered it.
            Assert.Equal($"Opened by Bob Tester ({F.Bob})", events[0].Event);
            Assert.Equal(2, await ann.Packages.GetTotalEventsCount(id));
        }

        [Fact]
        public async Task AccountIsRegisteredAndActivated()
        {
            var app = new App(F.Url);
            var email = "carl-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";
            // An email not yet registered asks for a captcha.
            Assert.Equal(RegistrationInformationRequired.Captcha, app.Accounts.GetAdditionalInformation(email));

            // Each attempt fetches its own captcha. LogValue takes the last captcha logged for the
            // email, so it answers the newest GetCaptcha call.
            var captcha = app.Accounts.GetCaptcha(email, 120, 40, true);
            // A wrong captcha answer is refused with AccountException.
            Assert.Throws<AccountException>(() => app.Accounts.RegisterAccount(App.Registration(email, EsiServerFixture.Password, captcha.Cookie, "000000")));
            captcha = app.Accounts.GetCaptcha(email, 120, 40, true);
            // A right captcha with the password "short" is still refused.
            Assert.Throws<AccountException>(() => app.Accounts.RegisterAccount(App.Registration(email, "short", captcha.Cookie, F.LogValue("Captcha for " + email))));
            captcha = app.Accounts.GetCaptcha(email, 120, 40, true);
            Assert.Equal(AccountRegistrationResult.ActivationRequired,
                app.Accounts.RegisterAccount(App.Registration(email, EsiServerFixture.Password, captcha.Cookie, F.LogValue("Captcha for " + email))));

            // A registered but unactivated account cannot sign in.
            await Assert.ThrowsAsync<CredentialException>(() => app.SignIn(email, EsiServerFixture.Password));
            // A wrong activation code is refused with AccountException.
            Assert.Throws<AccountException>(() => app.Accounts.ActivateAccount("00000000"));
            // in the form the activation page sends it: groups of four joined by a dash
            app.Accounts.ActivateAccount(F.LogValue("Activation code for " + email).Insert(4, "-"));
            // Sign-in succeeds once the account is activated.
            await app.SignIn(email, EsiServerFixture.Password);
        }
    }
}
