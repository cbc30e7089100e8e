/*
 * Enumerations of single sign-on modes and client kinds. Several names are aliases that share
 * another member's number.
 */
namespace Obrabex.Sdx.ClientServer.CommonData
{
    public enum ClientSsoMode
    {
        None = 0,
        Auto = 1,
        Adfs = 2,
        WsFed = 3,
        Saml2 = 4,
        AdfsUsernameMixed = 5,
        Disabled = None,
        SecureAccessSSO = Saml2,
        PowerUnifiedSSO = WsFed,
    }

    public enum ClientType
    {
        Unknown = 0,
        Full = 1,
        SDXBrowser = 2,
        SwitchTool = 3,
        SWCmd = SwitchTool,
        Blackberry = 4,
        OSX = 5,
        iOS = 6,
        Android = 7,
        JavaDesktop = 8,
        JavaApplet = 9,
        WebReader = 10,
        SilverlightReader = 11,
        Gateway = 12,
        AdminUI = 13,
        WindowsPhone = 14,
        Aft = 15,
        Workspace = 16,
        ApiService = 17,
        CPAdmin = 18,
        OfficeJs = 19,
        /// <summary>
        /// MobileGeneric equals Unknown (0), so a generic mobile client cannot be told apart from
        /// an unknown one by value.
        /// </summary>
        MobileGeneric = Unknown,
        MobileiPhone = iOS,
        MobileAndroid = Android,
        MobileWin = WindowsPhone,
    }
}
