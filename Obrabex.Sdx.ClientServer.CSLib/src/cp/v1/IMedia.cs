using System;
using System.Xml.Linq;
using System.ServiceModel;
using System.Xml.Schema;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// Service contract interface for access to SDXv2 media.
    /// </summary>
    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public interface IMedia
    {
        /// <summary>
        /// Registers the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="flags">The flags.</param>
        /// <param name="mid">The mid.</param>
        /// <param name="mediaProperties">The media properties.</param>
        /// <param name="key">The key.</param>
        /// <param name="contents">The contents.</param>
        /// <returns>MediaInfo object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaInfo Register(DEMType type, MediaFlags flags, MediaId mid, MediaProperties mediaProperties, byte[] key, MediaContents contents);

        /// <summary>
        /// Registers the key id.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="flags">The flags.</param>
        /// <param name="mid">The mid.</param>
        /// <param name="mediaProperties">The media properties.</param>
        /// <param name="keyId">The key id.</param>
        /// <param name="contents">The contents.</param>
        /// <returns>MediaInfo object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaInfo RegisterKeyId(DEMType type, MediaFlags flags, MediaId mid, MediaProperties mediaProperties, string keyId, MediaContents contents);

        /// <summary>
        /// NOTE: Backed by WCF, allowing updates to Media Properties AND authorising new users etc.
        /// </summary>
        /// <param name="mid">The mid.</param>
        /// <param name="mediaProperties">The media properties.</param>
        /// <param name="authRequestsToDelete">The authentication requests to delete.</param>
        /// <returns>MediaInfo object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaInfo Update(MediaId mid, MediaProperties mediaProperties, Guid[] authRequestsToDelete);

        /// <summary>
        /// Sets the status.
        /// </summary>
        /// <param name="mid">The mid.</param>
        /// <param name="status">The status.</param>
        /// <returns>MediaInfo object</returns>
        /// <remarks>
        /// Can only be invoked by administrators.  To authorize for users, an new methods needs to be invoked.
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaInfo SetStatus(MediaId mid, MediaStatus status);

        /// <summary>
        /// Searches the specified mids and returns the results which match the required filter &lt;searchfilter/&gt; (if supplied).  It is possible to
        /// search on any unique media attribute (and any valid tagged attribute also e.g.externalreferenc, externalid).
        /// </summary>
        /// <param name="filter">A filter for the results. Can be any unique metadata tag or blank.</param>
        /// <param name="contentTypes">Flags indicate how much and which information to include in the returned result.</param>
        /// <param name="flags">Flags indicate detailed search requirements.</param>
        /// <returns>The search results</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaSearchResult Search(byte[] filter, MediaInfoComponents contentTypes, MediaSearchFlags flags);

        /// <summary>
        /// Searches the media history.
        /// </summary>
        /// <param name="mid">The mid.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="flags">The flags.</param>
        /// <returns>MediaSearchHistoryResult object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaSearchHistoryResult SearchMediaHistory(MediaId mid, byte[] filter, MediaSearchFlags flags);

        /// <summary>
        /// Deletes the specified mid.
        /// </summary>
        /// <param name="mid">The mid.</param>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        void Delete(MediaId mid);

        /// <summary>
        /// Confirms the upload location.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="mid">The mid.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="mediaProperties">The media properties.</param>
        /// <param name="contents">The contents.</param>
        /// <returns>XElement object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        XElement ConfirmUploadLocation(DEMType type, MediaId mid, string contentType, MediaProperties mediaProperties, MediaContents contents);

        /// <summary>
        /// Multis the part get upload.
        /// </summary>
        /// <param name="multipartUri">The multipart URI.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="partNo">The part no.</param>
        /// <param name="partInfo">The part information.</param>
        /// <returns>WebRequestInfo object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        WebRequestInfo MultiPartGetUpload(string multipartUri, string contentType, int partNo, UploadPart partInfo);

        /// <summary>
        /// Multis the part complete.
        /// </summary>
        /// <param name="multipartUri">The multipart URI.</param>
        /// <param name="parts">The parts.</param>
        /// <returns>WebRequestInfo object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        WebRequestInfo MultiPartComplete(string multipartUri, UploadPart[] parts);

        /// <summary>
        /// Multis the part abort.
        /// </summary>
        /// <param name="multipartUri">The multipart URI.</param>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        void MultiPartAbort(string multipartUri);

        /// <summary>
        /// Gets the encryption keys.
        /// </summary>
        /// <returns>MediaEncryptedKeys object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaEncryptedKeys GetEncryptionKeys();
    }
}
