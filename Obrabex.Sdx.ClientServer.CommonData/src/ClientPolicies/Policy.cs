using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	/// <summary>
	/// Base class for all policy objects within clients
	/// </summary>
	/// <remarks>
	/// Implements XML serialization helpers
	/// </remarks>
	[Serializable]
	[XmlRoot(Namespace = ClientPolicies.DefaultNamespace)]
	public class Policy
	{
		private static XmlWriterSettings s_settings = new XmlWriterSettings
        {
            Indent = false,
            NewLineOnAttributes = false,
            NewLineHandling = NewLineHandling.Entitize,
            Encoding = new UTF8Encoding(false)
        };

		/// <summary>
		/// Encode the current policy instance as an XML byte[]
		/// </summary>
		/// <returns></returns>
		public virtual byte[] Serialize()
		{
			var sz = new XmlSerializer(GetType());
			var ns = new XmlSerializerNamespaces();
			ns.Add("c1", ClientPolicies.DefaultNamespace);
			ns.Add("q1", QueryExpr.QueryExpr.DefaultNamespace);
			using (var ms = new MemoryStream())
			{
				using (var w = XmlWriter.Create(ms, s_settings))
					sz.Serialize(w, this, ns);
				return ms.ToArray();
			}
		} //Serialize

		/// <summary>
		/// Decode an XML byte[] as a strongly typed policy object
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="data"></param>
		/// <returns></returns>
		public static T Deserialize<T>(byte[] data)
			where T : Policy
		{
			return Deserialize<T>(new MemoryStream(data));
		} //Deserialize

        public static T Deserialize<T>(Stream stream)
            where T : Policy
        {
            var sz = new XmlSerializer(typeof(T));
                return (T)sz.Deserialize(stream);
        } //Deserialize

        /// <summary>
        /// Get the policy type of the given class, using the reflection API
        /// to retrieve the custom attributes associated with it.
        /// </summary>
        /// <returns>The type of the policy (NotificationMessagePolicy, DemPolicy, etc)</returns>
        public static string GetPolicyTypeFromType(Type t)
	    {         
            foreach (var attr in t.GetCustomAttributes(false))
            {
                var policyTypeAttribute = attr as PolicyTypeAttribute;
                if (policyTypeAttribute != null)
                {
                    return policyTypeAttribute.PolicyType;
                }
            }
            return null;
        }
	} //Policy


    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class PolicyTypeAttribute : Attribute
    {
        public PolicyTypeAttribute( string policyType )
        {
            PolicyType = policyType;
        }

        public string PolicyType
        {
            get;
            private set;
        }
    }


} //ClientPolicies
