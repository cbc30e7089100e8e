/*
 * Builds the keyed text replacements that fill templates from a media item's properties, its id
 * and label, the sender's account details and the encryption time. The private expander subclass
 * reformats two GUID-valued keys after the base lookup.
 */
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.Extensions
{
    public static class MediaPropertiesExtensions
    {
        class UppercaseHashExpander : TemplateExpander
        {
            /// <summary>
            /// Only the exact keys "Sha1guid" and "Mediaid" are reformatted, and only when the
            /// value parses as a GUID, e.g. "0f8fad5b-d9cb-469f-a165-70867728950e" becomes
            /// "0F8FAD5BD9CB469FA16570867728950E"; anything else comes back as the base produced
            /// it.
            /// </summary>
            protected override string GetReplacement(string e)
            {
                string replaced = base.GetReplacement(e);

                Guid g;

                //If it's one of the hash fields that still contains dashes, remove them and uppercase
                if (e == "Sha1guid" && Guid.TryParse(replaced, out g))
                    replaced = g.ToString("n").ToUpperInvariant();
                else if(e == "Mediaid" && Guid.TryParse(replaced, out g))
                    replaced = g.ToString("n").ToUpperInvariant();
                return replaced;
            }
        }

        public static TemplateExpander CreateTemplateExpander(this MediaProperties @this, DateTime now, MediaId mediaId, string mediaLabel, UserAccountInfo accountInfo)
        {
            var replacements = new UppercaseHashExpander
            {
                {"LABEL", mediaLabel},
                {"MEDIALABEL", mediaLabel},
                {"DESCRIPTION", @this.Description},
                {"DOWNLOADURL", @this.DownloadUrl},
                {"MEDIAID", mediaId.MediaGuid.ToString("N")},
                {"FROM.DISPLAYNAME", accountInfo.DisplayName},
                {"FROM.FIRSTNAME", accountInfo.GivenName},
                {"FROM.LASTNAME", accountInfo.Surname},
                {"FROM.SWITCHID", accountInfo.UserPrincipalName},
                {"SWITCHID", accountInfo.UserPrincipalName},
                {"FROM.EMAIL", accountInfo.EmailAddress},
                {"EMAIL", accountInfo.EmailAddress},
                {"CLASSIFICATIONID", @this.SecurityLabelId},
                {"CLASSIFICATION", @this.SecurityLabelName},
                {"PRODUCT", "Vendor Switch"}
            };

            var now2 = now.ToUniversalTime();

            // The local forms append the "zzz" offset (e.g. "+02:00") to the culture's full or
            // short pattern; the UTC forms use now2 with no offset, and both RFC keys get the same
            // RFC 1123 text.
            replacements["ENCRYPTED"] = now.ToString("F") + now.ToString("zzz");
            replacements["ENCRYPTEDSHORT"] = now.ToString("g") + now.ToString("zzz");
            replacements["ENCRYPTEDRFC"] = now2.ToString("r");
            replacements["ENCRYPTEDUTC"] = now2.ToString("F");
            replacements["ENCRYPTEDUTCSHORT"] = now2.ToString("g");
            replacements["ENCRYPTEDUTCRFC"] = now2.ToString("r");

            return replacements;
        }
    }
}
