using System;
using System.Linq;
using System.ServiceModel;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// Service contract interface for access to SDXv2 media.
    /// </summary>
    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public interface IMediaAccess
    {
        /// <summary>
        /// Accesses the media.
        /// </summary>
        /// <param name="mediaId">The media identifier.</param>
        /// <returns>information necessary to declare the access successful and display and other information.</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaAccessInfo AccessMedia(MediaId mediaId);

        /// <summary>
        /// Accesses the media ex.
        /// </summary>
        /// <param name="par">The par.</param>
        /// <returns>The details of the access</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        MediaAccessInfo AccessMediaEx(MediaAccessRequest par);

        /// <summary>
        /// Sends the access request.
        /// </summary>
        /// <param name="mediaId">The media identifier.</param>
        /// <param name="message">The message.</param>
        /// <param name="notifyOnProcessing">if set to <c>true</c> [notify on processing].</param>
        /// <returns>GUID requestId returned from the server</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        Guid SendAccessRequest(MediaId mediaId, string message, bool notifyOnProcessing);

        /// <summary>
        /// Gets the policy notes.
        /// </summary>
        /// <param name="mediaId">The media identifier.</param>
        /// <param name="noteIds">The note ids.</param>
        /// <returns>list of notes associated with the given mediaid, filted to only the notes ids given otherwise all notes</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [ServiceKnownType(typeof(PolicyNote))]
        [FaultContract(typeof(CPFaultDetails))]
        PolicyNote[] GetPolicyNotes(MediaId mediaId, string[] noteIds);

        /// <summary>
        /// Gets the download location.
        /// </summary>
        /// <remarks>
        /// Returns the download location of Media.  This can be a URL for a webservice, or a network location (UNC Path).
        /// </remarks>
        /// <param name="par">The par.</param>
        /// <returns>The download location of Media.  Can be a URL for a webservice, or a network location (UNC Path).</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        DownloadLocationInfo GetDownloadLocation(MediaAccessRequest par);

        /// <summary>
        /// Determines whether the access token supplied as media is known to the server
        /// </summary>
        /// <param name="par">The par</param>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        bool IsKnownMedia(IsKnownMediaRequest par);

        /// <summary>
        /// Creates a link to the SDX WM reader webbased classification service.  This can then be used to separate files from mail attachments (e.g. as in Outlook SDX addin).
        /// </summary>
        /// <param name="mid">The mid.</param>
        /// <param name="regInfo">The reg info.</param>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        void SendWebReaderLink(MediaId mid, UserRegistrationInfo regInfo);

        /// <summary>
        /// Sends the access request.
        /// </summary>
        /// <param name="newAccessRequest">The new access request.</param>
        /// <returns>
        /// GUID requestId returned from the server
        /// </returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        Guid SendAccessRequestEx(NewAccessRequest newAccessRequest);
    }
}
