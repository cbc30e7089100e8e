namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	/// <summary>
	/// XML namespace of the client policy objects
	/// </summary>
	internal static class ClientPolicies
	{
		public const string DefaultNamespace = Namespaces.ClientPolV1;
	}
}
