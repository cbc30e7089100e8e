/*
 * Algorithm identifiers, several of which share a value; Auto and Unknown are both 0.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public enum EncryptionAlgorithm
    {
        Unknown = 0,
        [XmlEnum]
        Auto = 0,

        [Obsolete]
        Aes256_1key_CBC = 7,
        [Obsolete]
        Aes128_1key_CBC = 8,

        /// <summary>
        /// These XmlEnum names keep the XML text for 7 and 8 identical to the obsolete member
        /// names.
        /// </summary>
        [XmlEnum("Aes256_1key_CBC")]
        Aes256Cbc = 7,
        [XmlEnum("Aes128_1key_CBC")]
        Aes128Cbc = 8,

        RsaOaepSha256 = 128,
        RsaOaepSha1 = 129,
    }
}
