using System.Text;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Newtonsoft.Json;

namespace Obrabex.Mobile.ESI
{
	internal class PackagedRegistrationInfo
	{
		/// <summary>
		/// Create from an encoded text
		/// </summary>
		/// <remarks>
		/// e.g. Return-Url header value or a value from a OpenReg event data
		/// </remarks>
		/// <param name="input">Encoded data including contents type</param>
		public static PackagedRegistrationInfo FromEncoded(byte[] input)
		{
			var str = Encoding.UTF8.GetString(input);
			return JsonConvert.DeserializeObject<PackagedRegistrationInfo>(str);
		}

		public PackagedRegistrationInfo(DataExchangeMechanism dem, MediaId mediaId, MediaContents contents, MediaProperties properties)
		{
			MediaId = mediaId;
			Contents = contents;
			Properties = properties;
			Dem = dem;
		}

		/// <summary>
		/// Encodes it into a byte array
		/// </summary>
		public byte[] ToEncoded()
		{
			var serialized = JsonConvert.SerializeObject(this, Formatting.None);
			return Encoding.UTF8.GetBytes(serialized);
		}

		public MediaId MediaId { get; }
		public MediaContents Contents { get; }
		public MediaProperties Properties { get; }
		public DataExchangeMechanism Dem { get; }
	}
}
