using System.ServiceModel;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// IWebTicket
    /// </summary>
    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public interface IWebTicket
    {
        /// <summary>
        /// Gets the local server ticket.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The ticket as a byte array</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        byte[] GetTicket(WebTicketRequest request);

        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The Token as a string</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        string GetToken(WebTokenRequest request);

        /// <summary>
        /// Finds the service information.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="returnUrl">The return URL.</param>
        /// <returns>Information about the service</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        ExternalServiceInfo FindServiceInformation(string serviceName, string returnUrl);

        /// <summary>
        /// Gets the service.
        /// </summary>
        /// <param name="parameters">Information about the service</param>
        /// <returns>Information about the service required</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        ServiceInfo GetService(WebServiceParameters parameters);

        /// <summary>
        /// Gets the user details.
        /// </summary>
        /// <returns>Details about the user</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        UserBriefDetails GetUserDetails();
    }
}
