/*
 * Tests ServiceConnection against LoopbackSoapServer, checking the request as it appears on the
 * wire as well as the result. A per-call key is recomputed the way a server would derive it from
 * the RequestId cookie header and the client cookie in the body. The tests use it to unwrap the
 * protected password the client sends and to wrap the media key the server returns. The fault
 * tests build SOAP 1.2 faults with a code, a subcode and a serialized CPFaultDetails, and check
 * which exception type the client throws and what it carries.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Xunit;

namespace Obrabex.Sdx.ClientServer.CSLib.Tests
{
    public class ServiceConnectionTests
    {
        const string Cp = "http://sdx.obrabex.com/namespace/cp/1";

        /// <summary>
        /// Takes the first element with this local name in any namespace, and throws if there is
        /// none.
        /// </summary>
        static string value(string xml, string localName) =>
            XDocument.Parse(xml).Descendants().First(e => e.Name.LocalName == localName).Value;

        static string clientCookie(LoopbackSoapServer.Request request) =>
            (string)XDocument.Parse(request.Body).Descendants().First(e => e.Name.LocalName == "Info").Attribute("cookie");

        /// <summary>The per-call key as a server derives it: SHA-256 of the request id's 16 bytes and the client cookie.</summary>
        static Secret perCallKey(LoopbackSoapServer.Request request)
        {
            // The header value is "RequestId=01/" followed by a GUID; the 13-character prefix is
            // cut off before parsing.
            var requestId = Guid.Parse(request.Headers["Cookie"].Substring("RequestId=01/".Length));
            // ToByteArray's 16 bytes, with its usual byte order, followed by the UTF-8 cookie. For
            // "device-1" that is 16 + 8 = 24 bytes, hashed into a 32-byte key.
            var bytes = requestId.ToByteArray().Concat(Encoding.UTF8.GetBytes(clientCookie(request))).ToArray();
            return Secret.FromByteArray(SHA256.HashData(bytes), SecretProtection.None);
        }

        [Fact]
        public async Task PingAsyncCarriesThePasswordProtectedWithThePerCallKey()
        {
            var serverInfo = "<ServerInfo xmlns=\"" + Cp + "\"><ServerTimeUtc>2026-01-02T03:04:05Z</ServerTimeUtc></ServerInfo>";
            // Every request gets the same answer. The ServerInfo header is what
            // GetLastCallInformation reports afterwards.
            using (var server = new LoopbackSoapServer(r => (200, LoopbackSoapServer.Envelope(serverInfo, "<PingResponse xmlns=\"" + Cp + "\"><PingResult>7.1</PingResult></PingResponse>"))))
            using (var sc = new ServiceConnection(server.Url, "alice@example.org", Secret.FromString("pa55word"), server.CreateOptions()))
            {
                Assert.Equal("7.1", await sc.PingAsync());
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), sc.GetLastCallInformation().ServerTimeUtc?.ToUniversalTime());

                Assert.True(server.Requests.TryDequeue(out var request));
                Assert.StartsWith("application/soap+xml; charset=utf-8", request.Headers["Content-Type"]);
                // SOAP 1.2 carries the action as a parameter of Content-Type, so the operation is
                // checked there.
                Assert.Contains("action=\"" + Cp + "/IPing/Ping\"", request.Headers["Content-Type"]);
                Assert.Equal("device-1", clientCookie(request));
                Assert.Equal("alice@example.org", value(request.Body, "Username"));

                var password = value(request.Body, "Password");
                Assert.StartsWith("//PROTECTEDDATA/", password);
                using (var key = perCallKey(request))
                using (var plain = Secret.FromByteArray(Convert.FromBase64String(password.Substring(16)), SecretProtection.aesEncrypt).Unprotect(key))
                    Assert.Equal("pa55word", plain.ToUnprotectedString());
            }
        }

        [Fact]
        public void AccessMediaReadsTheKeyProtectedWithThePerCallKey()
        {
            // Bytes 1 to 32, a 32-byte key with a recognizable pattern.
            var mediaKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var mid = new MediaId(Guid.NewGuid() + "@esi.example.org");
            using (var server = new LoopbackSoapServer(r =>
            {
                string key;
                using (var k = perCallKey(r))
                    key = SecretSerializerXmlContext.ToXmlString(Secret.FromByteArray(mediaKey, SecretProtection.None), SecretProtection.None, k);
                return (200, LoopbackSoapServer.Envelope("", "<AccessMediaResponse xmlns=\"" + Cp + "\"><AccessMediaResult><Id><MediaGuid>" + mid.MediaGuid +
                    "</MediaGuid></Id><Status>Active</Status><Key>" + key + "</Key></AccessMediaResult></AccessMediaResponse>"));
            }))
            using (var sc = new ServiceConnection(server.Url, "alice@example.org", Secret.FromString("pa55word"), server.CreateOptions()))
            {
                // The server part of the MediaId must travel in the request's ServerName element.
                var info = sc.AccessMedia(mid);

                Assert.Equal(mid.MediaGuid, info.Id.MediaGuid);
                Assert.Equal(MediaStatus.Active, info.Status);
                using (var key = info.Key.Copy().Unprotect())
                    Assert.Equal(mediaKey, key.ToArray());
                Assert.True(server.Requests.TryDequeue(out var request));
                Assert.Equal("esi.example.org", value(request.Body, "ServerName"));
            }
        }

        /// <summary>
        /// The fault code is s:Receiver. Two nested subcodes in the cp namespace hold the given
        /// code and then the subcode, and Detail holds the DataContract form of the details.
        /// OmitXmlDeclaration keeps that form embeddable inside the envelope.
        /// </summary>
        static string fault(string code, string subCode, CPFaultDetails details)
        {
            var detail = new StringBuilder();
            using (var w = XmlWriter.Create(detail, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new DataContractSerializer(typeof(CPFaultDetails)).WriteObject(w, details);
            return LoopbackSoapServer.Envelope("", "<s:Fault><s:Code><s:Value>s:Receiver</s:Value><s:Subcode><s:Value xmlns:c=\"" + Cp + "\">c:" + code +
                "</s:Value><s:Subcode><s:Value xmlns:c=\"" + Cp + "\">c:" + subCode + "</s:Value></s:Subcode></s:Subcode></s:Code>" +
                "<s:Reason><s:Text xml:lang=\"en\">Refused</s:Text></s:Reason><s:Detail>" + detail + "</s:Detail></s:Fault>");
        }

        [Fact]
        public async Task SynchronizeAsyncFaultBecomesTheExceptionCallersCatch()
        {
            // An expired session token: the app's sync turns this AuthenticationException into "sign in again".
            var details = new CPFaultDetails { Details = "expired", SuggestedActions = CPSuggestedFaultActions.SignIn };
            using (var server = new LoopbackSoapServer(r => (500, fault("Authentication", "TokenInvalid", details))))
            using (var sc = new ServiceConnection(server.Url, "alice@example.org", Secret.FromString("pa55word"), server.CreateOptions()))
            {
                // The exception must be AuthenticationException, with the ConnectionPointException
                // carrying the fault as its inner exception.
                var ex = await Assert.ThrowsAsync<AuthenticationException>(() => sc.SynchronizeAsync(null));

                var cpe = Assert.IsType<ConnectionPointException>(ex.InnerException);
                Assert.Equal(new CPFaultSubCode("TokenInvalid"), cpe.CPFaultSubCode);
            }
        }

        [Theory]
        [InlineData("AccessDenied", "PolicyNoteMustBeAccepted", typeof(AccessDeniedException))]
        [InlineData("Authentication", "UnknownUsernameOrPassword", typeof(InvalidCredentialException))]
        [InlineData("Authentication", "TokenInvalid", typeof(AuthenticationException))]
        [InlineData("InternalError", "GeneralFailure", typeof(ConnectionPointException))]
        public void FaultBecomesTheExceptionCallersCatch(string code, string subCode, Type expected)
        {
            // Every field is filled, so the AccessDenied row can check that they all reach
            // AccessDeniedException.
            var details = new CPFaultDetails
            {
                Details = "more",
                SuggestedActions = CPSuggestedFaultActions.SignIn,
                CreatorInfo = new CreatorInfoData { EmailAddress = "bob@example.org" },
                RequiredPolicyNotes = new[] { "note-1" },
                RestrictionList = new[] { new RestrictionCommon { Id = "NoPrint", Value = "1" } }
            };
            using (var server = new LoopbackSoapServer(r => (500, fault(code, subCode, details))))
            using (var sc = new ServiceConnection(server.Url, "alice@example.org", Secret.FromString("pa55word"), server.CreateOptions()))
            {
                // xUnit's Throws with a Type matches the exact type, so a derived exception fails
                // the row.
                var ex = Assert.Throws(expected, () => sc.AccessMedia(new MediaId(Guid.NewGuid().ToString())));

                // The fault details are read from the exception itself when it is a
                // ConnectionPointException, and from its InnerException otherwise.
                var cpe = ex as ConnectionPointException ?? (ConnectionPointException)ex.InnerException;
                Assert.Equal(new CPFaultCode(code), cpe.CPFaultCode);
                Assert.Equal(new CPFaultSubCode(subCode), cpe.CPFaultSubCode);
                Assert.Equal("more", cpe.Details);
                Assert.Equal(SuggestedActions.SignIn, cpe.SuggestedActions);
                // Only the AccessDenied row checks the reason, the policy notes, the creator and
                // the restrictions.
                if (ex is AccessDeniedException ade)
                {
                    Assert.Equal(AccessDenialReason.PolicyNoteMustBeAccepted, ade.Reason);
                    Assert.Equal(new[] { "note-1" }, ade.RequiredPolicyNotes);
                    Assert.Equal("bob@example.org", ade.CreatorInfo.EmailAddress);
                    Assert.Equal("NoPrint", Assert.Single(ade.RestrictionList).Id);
                }
            }
        }
    }
}
