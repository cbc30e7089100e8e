using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    static class ExtendedPropertyDefinitions
    {
        // PR_ATTR_HIDDEN: set on folders that mail clients do not show.
        public static readonly ExtendedPropertyDefinition IsHiddenProp = new(0x10F4, MapiPropertyType.Boolean);
    }
}
