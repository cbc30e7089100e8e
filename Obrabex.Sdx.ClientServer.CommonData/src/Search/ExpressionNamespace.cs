namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	/// <summary>
	/// XML namespace of the search expression clauses
	/// </summary>
	public static class ExpressionNamespace
	{
		public const string Value = ExpressionSerializationFormat.Namespace;
	}
}
