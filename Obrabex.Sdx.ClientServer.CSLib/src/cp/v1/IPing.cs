using System;
using System.ServiceModel;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// Service contract interface to check that the server is up and running.
    /// </summary>
    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public interface IPing
    {
        /// <summary>
        /// Tests that the server is alive and responds over WCF
        /// </summary>
        /// <returns>String version number</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        string Ping();
    }
}
