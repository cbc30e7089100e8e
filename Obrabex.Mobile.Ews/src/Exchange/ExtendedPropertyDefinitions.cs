using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    static class ExtendedPropertyDefinitions
    {
        // PR_ATTR_HIDDEN: set on folders that mail clients do not show.
        public static readonly ExtendedPropertyDefinition IsHiddenProp = new(0x10F4, MapiPropertyType.Boolean);

        // The message header in which a draft keeps its classification (read back by Extensions.ToMailMessage).
        public static readonly ExtendedPropertyDefinition DraftClassificationHeader = new(DefaultExtendedPropertySet.InternetHeaders, "x-draft-classification", MapiPropertyType.String);
    }
}
