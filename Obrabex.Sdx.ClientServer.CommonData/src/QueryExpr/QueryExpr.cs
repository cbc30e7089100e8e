namespace Obrabex.Sdx.ClientServer.CommonData.QueryExpr
{
	/// <summary>
	/// XML namespace of the query expressions embedded in policies
	/// </summary>
	internal static class QueryExpr
	{
		public const string DefaultNamespace = Namespaces.QueryV1;
	}
}
