using System.ServiceModel;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// ITokenExchange
    /// </summary>
    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public interface ITokenExchange
    {
        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Token as a string</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        string GetToken(TokenRequest request);
    }
}
