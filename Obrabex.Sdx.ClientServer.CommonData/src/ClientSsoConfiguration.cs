using System;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public class ClientSsoConfiguration
    {
        public ClientSsoMode Mode;
        public Uri LoginUri;
        public Uri AcsUri;
        public bool UsePost;
        public bool PassUsername;
        public bool RefreshTokenAvailable;
        public string DisplayName;
        public string RelayState;

        public Uri ToUri()
        {
            if (Mode == ClientSsoMode.Auto)
            {
                return new Uri("auto:///");
            }
            if (Mode == ClientSsoMode.Disabled || LoginUri == null)
            {
                return null;
            }

            var builder = new UriBuilder(LoginUri);
            // Adfs carries only the login address; no flags or names are encoded for it.
            if (Mode == ClientSsoMode.Adfs)
            {
                builder.Scheme = "adfs";
                return builder.Uri;
            }

            builder.Scheme = Mode == ClientSsoMode.WsFed ? "wsfed" : "saml2";
            var query = builder.Query;
            if (AcsUri != null)
            {
                // Values are percent-escaped here and unescaped again by Parse.
                query += "&sso-acs=" + Uri.EscapeDataString(AcsUri.AbsoluteUri);
            }
            if (UsePost)
            {
                query += "&sso-post=1";
            }
            if (PassUsername)
            {
                query += "&sso-defname=1";
            }
            if (RefreshTokenAvailable)
            {
                query += "&sso-refresh=1";
            }
            if (!String.IsNullOrWhiteSpace(DisplayName))
            {
                query += "&sso-display=" + Uri.EscapeDataString(DisplayName);
            }
            if (!String.IsNullOrEmpty(RelayState))
            {
                query += "&sso-rs=" + Uri.EscapeDataString(RelayState);
            }
            // builder.Query comes back with its leading '?', and each flag starts with '&';
            // trimming both leaves a bare string, so "?x=1" plus a post flag becomes
            // x=1&sso-post=1.
            builder.Query = query.TrimStart(new[] { '?', '&' });
            return builder.Uri;
        }

        public static ClientSsoConfiguration Parse(String p)
        {
            if (String.IsNullOrEmpty(p))
            {
                return null;
            }

            Uri parsedUri;
            if (!Uri.TryCreate(p, UriKind.Absolute, out parsedUri))
            {
                parsedUri = new UriBuilder("adfs", p, 443, "adfs/ls").Uri;
            }

            var result = new ClientSsoConfiguration();
            var builder = new UriBuilder(parsedUri);
            switch (parsedUri.Scheme.ToLowerInvariant())
            {
                case "adfs":
                    result.Mode = ClientSsoMode.Adfs;
                    break;
                case "auto":
                    result.Mode = ClientSsoMode.Auto;
                    break;
                case "wsfed":
                    result.Mode = ClientSsoMode.WsFed;
                    break;
                case "saml2":
                    result.Mode = ClientSsoMode.Saml2;
                    break;
                default:
                    // Any other scheme, including plain https, throws.
                    throw new NotSupportedException("SSO configuration scheme " + parsedUri.Scheme + " is not supported");
            }

            builder.Scheme = "https://";
            var query = builder.Query.TrimStart(new[] { '?' });

            // Each recognised sso-* argument sets a field and is cut out of the query text. Flag
            // values go through Int32.Parse, so nonzero means true and a non-numeric value throws
            // FormatException. Unrecognised arguments stay.
            foreach (var arg in query.Split('&'))
            {
                if (arg.StartsWith("sso-acs=", StringComparison.OrdinalIgnoreCase))
                {
                    result.AcsUri = new Uri(Uri.UnescapeDataString(arg.Split(new[] { '=' }, 2)[1]));
                    query = query.Replace(arg, "");
                    continue;
                }
                if (arg.StartsWith("sso-post=", StringComparison.OrdinalIgnoreCase))
                {
                    result.UsePost = Int32.Parse(Uri.UnescapeDataString(arg.Split(new[] { '=' }, 2)[1])) != 0;
                    query = query.Replace(arg, "");
                    continue;
                }
                if (arg.StartsWith("sso-defname=", StringComparison.OrdinalIgnoreCase))
                {
                    result.PassUsername = Int32.Parse(Uri.UnescapeDataString(arg.Split(new[] { '=' }, 2)[1])) != 0;
                    query = query.Replace(arg, "");
                    continue;
                }
                if (arg.StartsWith("sso-refresh=", StringComparison.OrdinalIgnoreCase))
                {
                    result.RefreshTokenAvailable = Int32.Parse(Uri.UnescapeDataString(arg.Split(new[] { '=' }, 2)[1])) != 0;
                    query = query.Replace(arg, "");
                    continue;
                }
                if (arg.StartsWith("sso-rs=", StringComparison.OrdinalIgnoreCase))
                {
                    result.RelayState = Uri.UnescapeDataString(arg.Split(new[] { '=' }, 2)[1]);
                    query = query.Replace(arg, "");
                    continue;
                }
                if (arg.StartsWith("sso-display=", StringComparison.OrdinalIgnoreCase))
                {
                    result.DisplayName = Uri.UnescapeDataString(arg.Split(new[] { '=' }, 2)[1]);
                    query = query.Replace(arg, "");
                    continue;
                }
            }
            if (result.Mode != ClientSsoMode.Auto)
            {
                // The query is rewritten only if something was removed; the cuts leave doubled or
                // edge '&' characters, which are collapsed and trimmed here.
                if (query != builder.Query.TrimStart(new[] { '?' }))
                {
                    builder.Query = query.Replace("&&", "&").Trim(new[] { '&' });
                }
                // 443, the https default, is cleared so it does not appear in LoginUri.
                if (builder.Port == 443)
                {
                    builder.Port = -1;
                }
                result.LoginUri = builder.Uri;
            }
            return result;
        }
    }
}
