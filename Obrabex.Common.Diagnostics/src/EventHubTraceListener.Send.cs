using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Obrabex.Common.Diagnostics
{
    public partial class EventHubTraceListener
    {
        private static readonly HttpClient s_http = new HttpClient();

        /// <summary>
        /// Sends one batch (a JSON array of messages) to the Event Hub REST endpoint, signed with a
        /// shared access token. The stream is left as it is; Upload reuses it. A 4xx answer will not
        /// pass on a retry.
        /// </summary>
        private void flush(MemoryStream ms)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, this._listener))
            {
                request.Headers.TryAddWithoutValidation("Authorization", createToken(this._listener.GetLeftPart(UriPartial.Path), this._keyName, this._key));
                request.Content = new ByteArrayContent(ms.GetBuffer(), 0, (int)ms.Length);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/vnd.microsoft.servicebus.json");
                using (var response = s_http.Send(request))
                {
                    if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                        throw new FatalUploadException("Event Hub refused the events: " + response.StatusCode, null);
                    response.EnsureSuccessStatusCode();
                }
            }
        }
    }
}
