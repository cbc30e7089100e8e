using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrabex.Sdx.ClientServer.CSLib.Interfaces
{
    /// <summary>
    /// Contains details of the original message.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/webreply/1")]
    [XmlSerializerFormat]
    public class OriginalMessageInfo
    {
        /// <summary>
        /// The MediaId.
        /// </summary>
        [DataMember(Order = 0)]
        public MediaIdReader MediaId;

        /// <summary>
        /// The email subject.
        /// </summary>
        [DataMember(Order = 1)]
        public string MediaLabel;

        /// <summary>
        /// The email sender's name as it appears in the From header.
        /// </summary>
        [DataMember(Order = 2)]
        public string CreatorDisplayName;

        /// <summary>
        /// The email sender's email address as it appears in the From header.
        /// </summary>
        [DataMember(Order = 3)]
        public string CreatorEmail;

        /// <summary>
        /// The email sender's authenticated sign-in identity, if known. Empty if no authenticated identity was known.
        /// </summary>
        [DataMember(Order = 4)]
        public string CreatorUpn;

        /// <summary>
        /// The email body in plain text.
        /// </summary>
        [DataMember(Order = 5)]
        public string Description;

        /// <summary>
        /// The email content. Not used in this message contract.
        /// </summary>
        [DataMember(Order = 6)]
        public byte[] MessageBody;

        /// <summary>
        /// The email content sensitivity level.
        /// </summary>
        [DataMember(Order = 7)]
        public int Sensitivity;

        /// <summary>
        /// The content classification's label. Not used in this message contract.
        /// </summary>
        [DataMember(Order = 8)]
        public string ClassificationDisplayName;

        /// <summary>
        /// The recipient's id.
        /// </summary>
        [DataMember(Order = 9)]
        public Guid ToUserId;

        /// <summary>
        /// Registration time (UTC), if known.
        /// </summary>
        [DataMember(Order = 10)]
        public DateTime? RegistrationUtc;
    }

    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/webreply/1")]
    [XmlSerializerFormat]
    internal interface IReplyService
    {
        [OperationContract]
        string GetComposeNewUrl(Guid userId);

        [OperationContract]
        string GetWebReplyUrl(OriginalMessageInfo mi);
    }
}
