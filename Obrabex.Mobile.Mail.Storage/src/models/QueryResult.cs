namespace Obrabex.Mobile.Mail.Storage.models
{
	using System.ComponentModel.DataAnnotations.Schema;

	/// <summary>
	/// Designed to be used with raw queries
	/// </summary>
	[NotMapped]
	public class QueryResult
	{
		public int Count { get; set; }
	}
}
