/*
 * Builds, parses and writes a browser identity made of a creation time, a random Guid and a short
 * browser label. Create stamps a fresh time and Guid and derives the label from a user-agent
 * string; if a supplied device id parses, its time and Guid replace the fresh ones. The device id
 * is "V", the UTC file time in hex, "-", and the Guid as 32 hex digits, and the cookie is
 * "Browser|label|deviceId". Both parse methods go through the instance tryParseDeviceId, which
 * writes fields only after every check passes.
 */
using System; 
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public class BrowserDeviceIdCookie
    {
        private BrowserDeviceIdCookie() { }

        public static BrowserDeviceIdCookie Create(String userAgent, String deviceId)
        {
            var cookie = new BrowserDeviceIdCookie()
            {
                CreatedAt = DateTime.UtcNow,
                Id = Guid.NewGuid(),
                Browser = getBrowser(userAgent ?? String.Empty) ?? "Unknown",
            };
            // A device id that fails to parse is ignored, so the fresh time and Guid set above
            // stay.
            if (deviceId != null)
            {
                cookie.tryParseDeviceId(deviceId);                
            }
            return cookie;
        }

        public static bool TryParseDeviceId(String deviceId, out BrowserDeviceIdCookie cookie)
        {
            var result = new BrowserDeviceIdCookie();
            if (result.tryParseDeviceId(deviceId))
            {
                cookie = result;
                return true;
            }
            cookie = null;
            return false;
        }

        public DateTime CreatedAt { get; set; }

        public Guid Id { get; set; }

        public String Browser { get; set; }

        private bool tryParseDeviceId(String deviceId)
        {
            if (String.IsNullOrEmpty(deviceId) || !deviceId.StartsWith("V", StringComparison.OrdinalIgnoreCase) || !deviceId.Contains("-"))
            {
                return false;
            }
            // Substring(1) drops the V before splitting, and exactly two parts are required, so
            // the Guid must have no hyphens: V1d4-followed-by-32-hex-digits passes, but a
            // hyphenated Guid yields six parts and is rejected.
            var parts = deviceId.Substring(1).Split('-');
            if (parts.Length != 2)
            {
                return false;
            }
            long timestamp;
            Guid id;
            // The range check keeps DateTime.FromFileTimeUtc from throwing on a value it cannot
            // represent.
            if (!Int64.TryParse(parts[0], NumberStyles.HexNumber, null, out timestamp) || !Guid.TryParse(parts[1], out id)
                || timestamp < 0 || timestamp > DateTime.MaxValue.ToFileTimeUtc())
            {
                return false;
            }
            var datetime = DateTime.FromFileTimeUtc(timestamp);
            // Accepted times run from the start of 2018 to one hour past the current UTC clock.
            if (datetime.Year < 2018 || datetime > DateTime.UtcNow.AddHours(1))
            {
                return false;
            }
            Id = id;
            CreatedAt = datetime;
            return true;
        }

        public static BrowserDeviceIdCookie TryParseCookie(String cookie)
        {
            var parts = cookie?.Split('|');
            // A null cookie makes parts null, so the length test is true and null comes back.
            // Labels from getBrowser are at most 20 characters, inside this 30 limit.
            if (parts?.Length != 3 || parts[1].Length > 30 || parts[0] != "Browser")
            {
                return null;
            }
            var result = new BrowserDeviceIdCookie() { Browser = parts[1] };
            if (result.tryParseDeviceId(parts[2]))
            {
                return result;
            }
            return null;
        }

        public String ToDeviceId()
        {
            // "x8" writes lower-case hex padded to at least eight digits (255 gives 000000ff), and
            // "n" gives the hyphen-free Guid that the two-part split in tryParseDeviceId needs.
            return "V" + CreatedAt.ToFileTimeUtc().ToString("x8") + "-" + Id.ToString("n");
        }

        public String ToCookie()
        {
            return "Browser|" + Browser + "|" + ToDeviceId();
        }

        public override String ToString()
        {
            return ToCookie();
        }

        /// <summary>
        /// Collects one label per recognised token and returns the last, or null when there is
        /// none. A slashed token not starting with "Mozilla/" becomes name:major, so "B/3.4.5"
        /// gives "B:3". A parenthesised group is examined only right after a "Mozilla/" token,
        /// where MSIE n or rv:1x becomes an MSIE label.
        /// </summary>
        private static String getBrowser(String ua)
        {
            bool isModern = false;
            var clients = new List<String>();
            foreach (var msg in generator(ua))
            {
                if (msg.StartsWith("("))
                {
                    // comment
                    if (isModern && (msg.Contains("MSIE") || msg.Contains(" rv:1")))
                    {
                        if (msg.Contains("MSIE 9"))
                        {
                            clients.Add("MSIE:9");
                        }
                        else if (msg.Contains("MSIE 8"))
                        {
                            clients.Add("MSIE:8");
                        }
                        else if (msg.Contains("MSIE 10"))
                        {
                            clients.Add("MSIE:10");
                        }
                        else if (msg.Contains(" rv:11"))
                        {
                            clients.Add("MSIE:11");
                        }
                        else if (msg.Contains(" rv:12"))
                        {
                            clients.Add("MSIE:12");
                        }
                        else
                        {
                            clients.Add("MSIE");
                        }
                    }
                }
                else
                {
                    // Every plain token resets isModern, so it reflects only the token just before
                    // a group.
                    isModern = msg.StartsWith("Mozilla/");
                    if (!isModern && msg.Contains('/'))
                    {
                        var client = msg.Split('/');
                        var clientName = client[0] + ":" + client[1].Split('.').First();
                        if (clientName.Length > 20)
                        {
                            clientName = clientName.Substring(0, 20);
                        }
                        clients.Add(clientName);
                    }
                }
            }
            if (clients.Count == 0)
            {
                return null;
            }
            var last = clients.Last();
            // When the last label starts with "Safari", the first label starting with "Chrome"
            // wins if there is one.
            if (last.StartsWith("Safari"))
            {
                last = clients.FirstOrDefault(c => c.StartsWith("Chrome")) ?? last;
            }
            return last;
        }

        /// <summary>
        /// Yields whitespace-separated tokens, except that text from '(' to the next ')' comes back
        /// as one token with both brackets and any spaces; brackets do not nest. "A/1.2 (x y) B/3"
        /// yields "A/1.2", "(x y)" and "B/3", and an unclosed group is returned as is at the end.
        /// </summary>
        private static IEnumerable<String> generator(String data)
        {
            var sb = new StringBuilder();
            bool comment = false;
            foreach (var ch in data)
            {
                if (comment)
                {
                    sb.Append(ch);
                    if (ch == ')')
                    {
                        comment = false;
                        if (sb.Length > 0)
                        {
                            yield return sb.ToString();
                        }
                        sb.Clear();
                    }
                }
                else if (Char.IsWhiteSpace(ch))
                {
                    if (sb.Length > 0)
                    {
                        yield return sb.ToString();
                    }
                    sb.Clear();
                }
                else if (ch == '(')
                {
                    if (sb.Length > 0)
                    {
                        yield return sb.ToString();
                    }
                    sb.Clear();
                    sb.Append('(');
                    comment = true;
                }
                else
                { 
                    sb.Append(ch);
                }
            }
            if (sb.Length > 0)
            {
                yield return sb.ToString();
            }
        }
    }
}
