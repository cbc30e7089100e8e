/*
 * Maps XML replies from an S3-style storage service to exceptions and results. TryParse turns an
 * Error document into an S3Exception carrying the parsed S3Error. The multipart-upload result
 * parser calls TryParse first, so an error reply is thrown instead of being read as a result. The
 * exception keeps its S3Error through binary serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	[Serializable]
	public class S3Exception : Exception
	{
		S3Error _error = new S3Error();

		public S3Exception()
		{
		}

		public S3Exception(string message) : base(message)
		{
		}

		public S3Exception(S3Error error) : base(error.Message)
		{
			_error = error;
		}

		public S3Exception(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Reads back the S3Error that GetObjectData stored under "_error"; both must use the same
		/// key.
		/// </summary>
		protected S3Exception(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			_error = (S3Error)info.GetValue("_error", typeof(S3Error));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("_error", _error);
			base.GetObjectData(info, context);
		}

		public S3Error S3Error
		{
			get
			{
				return _error;
			}
		}

		/// <summary>
		/// Returns null when the root is not an unqualified Error element or the bytes are not
		/// well-formed XML. Other deserialization failures are not caught and propagate.
		/// </summary>
		public static S3Exception TryParse(byte[] reply)
		{
			try
			{
				XmlSerializer xs = new XmlSerializer(typeof(S3Error));

				using (var rdr = XmlReader.Create(new MemoryStream(reply)))
				{
					if (!xs.CanDeserialize(rdr))
					{
						return null;
					}

					var t = (S3Error)xs.Deserialize(rdr);
					return new S3Exception(t);
				}
			}
			catch (XmlException)
			{
				return null;
			}
		}
	}

	[Serializable]
	[XmlRoot("Error")]
	public class S3Error
	{
		public string Code;
		public string UploadId;
		public string ETag;
		public string RequestId;
		public string Message;
		public string HostId;
		public int? PartNumber;

		public S3Error()
		{
		}
	}

	[Serializable]
	[XmlRoot("CompleteMultipartUploadResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/")]
	public class S3CompleteMultipartUploadResult
	{
		public string Location;
		public string Bucket;
		public string Key;
		public string ETag;

		public static S3CompleteMultipartUploadResult Parse(byte[] reply)
		{
			var xx = S3Exception.TryParse(reply);

			if (xx != null)
			{
				throw xx;
			}

			XmlSerializer xs = new XmlSerializer(typeof(S3CompleteMultipartUploadResult));
			// The reply is not an Error document at this point. A body that is not a
			// CompleteMultipartUploadResult in the 2006-03-01 namespace makes Deserialize throw.
			return (S3CompleteMultipartUploadResult)xs.Deserialize(new MemoryStream(reply));
		}
	}
}
