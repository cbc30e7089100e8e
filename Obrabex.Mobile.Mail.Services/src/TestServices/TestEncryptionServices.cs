/*
 * Fake mail encryption service whose calls add fixed delays and return canned data, while
 * FakeEsiCall lets the stored Esi account's email choose failures. Before most operations it reads
 * the Esi credentials from the device services. It then throws token-expired, access, generic or
 * connection exceptions for particular test addresses, some only when called from a named method.
 * The caller's name reaches FakeEsiCall through CallerMemberName, so renaming a method changes
 * which scenarios fire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestEncryptionServices : IMailEncryptionService
    {
        private readonly IDeviceServices _deviceServices;

        public TestEncryptionServices(IDeviceServices deviceServices)
        {
            _deviceServices = deviceServices;
        }

        public void ClearSessionToken()
        {
        }

        /// <summary>
        /// Returns the source message unchanged after the credential check and a half-second delay.
        /// </summary>
        public async Task<IMailMessage> DecryptMessage(IMailMessage sourceMessage, string[] acceptedPolicyNotes = null)
        {
            await FakeEsiCall();

            await Task.Delay(500);
            return sourceMessage;
        }

        public Task<Stream> DownloadPackage(string url)
        {
            return Task.FromResult(Stream.Null);
        }

        /// <summary>
        /// Returns the same three classifications on every call once the credential check passes.
        /// </summary>
        public async Task<Classification[]> GetClassifications()
        {
            await FakeEsiCall();

            return new[]
            {
                new Classification("test1", "Public", true, 0, true, false),
                new Classification("test2", "Secret", true, 0, false, false),
                new Classification("test3", "Default Reply", true, 100, false, true)
            };
        }

        public Task<DateTime?> GetLastSyncTime()
        {
            return Task.FromResult<DateTime?>(DateTime.UtcNow);
        }

        /// <summary>
        /// Builds one policy note per required id, with its HTML, accept and deny text, and
        /// question all derived from that id; mediaId is ignored. Example: id n1 gives Accept-n1
        /// and Deny-n1.
        /// </summary>
        public async Task<PolicyNoteInfo[]> GetPolicyNotes(string mediaId, string[] requiredIds)
        {
            await FakeEsiCall();

            return requiredIds.Select(x => new PolicyNoteInfo(x, 
                $"<html><body><p>This is a test policy note: {x}</p></body></html>")
            {
                AcceptText = $"Accept-{x}",
                DenyText = $"Deny-{x}",
                GetAcceptString = s => s,
                IdWithoutCookie = x,
                IsQuestion = true,
                Question = $"question {x}"
            }).ToArray();
        }

        public bool IsLftMessage(IMailMessage message)
        {
            return false;
        }

        /// <summary>
        /// Waits three seconds before the credential check, so a failing test account still sees
        /// the delay first.
        /// </summary>
        public async Task<ISentMailMessage> PrepareMessage(IMailMessage sourceMessage, string classificationId)
        {
            await Task.Delay(3000);

            await FakeEsiCall();

            return new SentMailMessage(sourceMessage);
        }

        public Task RegisterMessage(RegistrationInfo registrationInfo, IEnumerable<MailRecipient> recipients)
        {
            return Task.Delay(2000);
        }

        /// <summary>
        /// Only a forced sync runs the credential check, so failing accounts surface here only when
        /// force is true.
        /// </summary>
        public async Task Synchronize(bool force)
        {
            await Task.Delay(2000);

            if (force)
            {
                await FakeEsiCall();
            }
        }

        /// <summary>
        /// Accepts any server, user name and password after two seconds.
        /// </summary>
        public async Task<bool> ValidateCredentials(string server, string username, string password)
        {
            await Task.Delay(2000);

            return true;
        }

        /// <summary>
        /// The compiler fills method with the calling member's name. The PrepareMessage case
        /// compares against a literal string, while the other cases use nameof.
        /// </summary>
        private async Task FakeEsiCall([CallerMemberName] string method = null)
        {
            // Requires Esi credentials to be stored, because the switch reads Email from them.
            var creds = await _deviceServices.Credentials.GetCredentials(CredentialType.Esi);

            // The two expired-token accounts fail on every call that runs this check, and the
            // offline account always throws ConnectionException. The other accounts fail only in
            // one named method and pass everywhere else.
            switch (creds.Email)
            {
                case "tokenexpired@test.com": 
                case "readerexpired@test.com": 
                    throw new TokenExpiredException("Sorry you have no token...");
                case "delayedtokenexpired@test.com": 
                    if(method == "PrepareMessage")
                        throw new TokenExpiredException("Sorry you have no token...");
                    break;
                case "spdelayedtoken@test.com":
                    if (method == nameof(GetClassifications))
                        throw new TokenExpiredException("Sorry you have no token...");
                    break;
                case "accessdenied@test.com":
                    if(method == nameof(DecryptMessage))
                        throw new AccessMessageException("Access denied");
                    break;
                case "genericexception@test.com":
                    if (method == nameof(DecryptMessage))
                        throw new Exception("Generic exception message");
                    break;
                case "offline@test.com":
                    throw new ConnectionException("Tou are offline");
            }
        }
    }
}
