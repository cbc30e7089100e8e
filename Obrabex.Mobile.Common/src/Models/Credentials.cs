/*
 * Holds an e-mail, password and server, and splits the e-mail at its last '@'.
 */
using System;

namespace Obrabex.Mobile.Common.Models
{
    public class Credentials
    {
        /// <summary>
        /// Trims the e-mail and server but not the password; null values stay null.
        /// </summary>
        public static Credentials CreateTrimmed(string email, string password, string server)
        {
            return new Credentials(email?.Trim(), password, server?.Trim());
        }

        public Credentials(string email, string password = null, string server = null)
        {
            Email = email;
            Password = password;
            Server = server;
        }

        

        public string GetUsernamePart()
        {
            var idx = (Email ?? "").LastIndexOf("@", StringComparison.OrdinalIgnoreCase);

            if (idx < 0)
                return Email;

            return Email.Substring(0, idx);
        }

        public string GetDomainPart()
        {
            var idx = (Email ?? "").LastIndexOf("@", StringComparison.OrdinalIgnoreCase);

            if (idx < 0)
                return null;

            return Email.Substring(idx + 1);
        }

        public string Email { get; }

        public string Password { get; }

        public string Server { get; }
    }
}
