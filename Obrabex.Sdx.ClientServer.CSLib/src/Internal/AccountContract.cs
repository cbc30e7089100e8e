/*
 * Declares asynchronous variants of the cp.v1 WCF service contracts. Each interface inherits its
 * synchronous contract and reuses that contract's name and namespace, so a channel built from the
 * async type addresses the same service contract. The Begin/End pairs follow the APM pattern. WCF
 * maps each pair onto one operation whose name is the method name without its "Begin" prefix.
 * Interfaces with an empty body add only the contract attributes. XmlSerializerFormat makes
 * XmlSerializer, not DataContractSerializer, shape every message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Authentication;

using Obrabex.Sdx.ClientServer.CSLib.cp.v1;


namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    /// <summary>
    /// Name = "IAccount" keeps the contract name identical to the inherited interface's name
    /// instead of "IAccountAsync".
    /// </summary>
    [ServiceContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name = "IAccount")]
    [XmlSerializerFormatAttribute]
    // ReSharper disable once InconsistentNaming
    internal interface IAccountAsync : IAccount
    {
        /// <summary>
        /// With AsyncPattern = true, the parameters before callback and asyncState form the request
        /// message of the Synchronize operation.
        /// </summary>
        [OperationContractAttribute(AsyncPattern = true)]
        [XmlSerializerFormatAttribute]
        // ReSharper disable once InconsistentNaming
        IAsyncResult BeginSynchronize(SynchronisationVersion previousVersion, string[] activePolicyIds, AsyncCallback callback, object asyncState);

        /// <summary>
        /// This method carries no OperationContract attribute because WCF finds it by name from
        /// BeginSynchronize. Its argument must be the IAsyncResult that BeginSynchronize returned.
        /// </summary>
        SynchronisationUpdate EndSynchronize(IAsyncResult result);
    }

    [ServiceContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name = "IMediaAccess")]
    [XmlSerializerFormatAttribute]
    // ReSharper disable once InconsistentNaming
    internal interface IMediaAccessAsync : IMediaAccess
    {
        /// <summary>
        /// The request message carries mediaId. EndAccessMedia returns the reply.
        /// </summary>
        [OperationContractAttribute(AsyncPattern = true)]
        [XmlSerializerFormatAttribute]
        IAsyncResult BeginAccessMedia(MediaId mediaId, AsyncCallback callback, object asyncState);

        MediaAccessInfo EndAccessMedia(IAsyncResult result);
    }

    // ReSharper disable once InconsistentNaming
    [ServiceContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name = "IPing")]
    [XmlSerializerFormatAttribute]
    internal interface IPingAsync : IPing
    {
        [OperationContractAttribute(AsyncPattern = true)]
        [XmlSerializerFormatAttribute]
        IAsyncResult BeginPing(AsyncCallback callback, object asyncState);
        /// <summary>
        /// EndPing is paired with BeginPing by name. Its result is the string the Ping operation
        /// returns.
        /// </summary>
        string EndPing(IAsyncResult result);
    }

    // ReSharper disable once InconsistentNaming
    [ServiceContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name = "IMedia")]
    [XmlSerializerFormatAttribute]
    internal interface IMediaAsync : IMedia
    {
    }

    // ReSharper disable once InconsistentNaming
    [ServiceContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name = "ITokenExchange")]
    [XmlSerializerFormatAttribute]
    internal interface ITokenExchangeAsync : ITokenExchange
    {
    }

    // ReSharper disable once InconsistentNaming
    [ServiceContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name = "IAccountRegistration")]
    [XmlSerializerFormatAttribute]
    internal interface IAccountRegistrationAsync : IAccountRegistration
    {
    }
}
