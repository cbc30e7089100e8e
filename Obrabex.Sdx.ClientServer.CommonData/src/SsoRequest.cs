using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
#if !WINDOWS_UWP
using System.Xml.Linq;
#endif

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public class SsoRequest
	{
		public string Id;
		public string State;

		public Uri Url;
		public List<KeyValuePair<string, string>> PostData;

		public ClientSsoConfiguration Configuration;

		public static SsoRequest Create(ClientSsoConfiguration sso, string defaultUserName, string state = null)
		{
			var result = new SsoRequest {Id = "id-" + Guid.NewGuid(), Configuration = sso, State = state ?? Guid.NewGuid().ToString("n")};

			if (sso.Mode == ClientSsoMode.Saml2)
			{
				XNamespace samlp = "urn:oasis:names:tc:SAML:2.0:protocol";
				XNamespace saml = "urn:oasis:names:tc:SAML:2.0:assertion";

				var xdoc = new XDocument(
					new XElement(
						samlp + "AuthnRequest",
						new XAttribute("ID", result.Id),
						new XAttribute("Version", "2.0"),
						new XAttribute("IssueInstant", DateTime.UtcNow),
						new XAttribute("AssertionConsumerServiceURL", sso.AcsUri),
						new XElement(
							saml + "Issuer",
							sso.AcsUri
							),
						new XElement(
							samlp + "NameIDPolicy",
							new XAttribute("AllowCreate", true)
							),
						defaultUserName?.Contains("@")== true && sso.PassUsername ?
						new XElement(
							saml + "Subject", new XElement(
								saml + "NameID",
								new XAttribute("Format","urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified"), defaultUserName)) : null)
					);

				var requestDataStream = new MemoryStream();

				var writer = XmlWriter.Create(requestDataStream, new XmlWriterSettings
				{
					OmitXmlDeclaration = false, Encoding = new UTF8Encoding(false)
				});
				xdoc.WriteTo(writer);

				writer.Flush();
				requestDataStream.Position = 0;

				if (!sso.UsePost)
				{
					var bld = new UriBuilder(sso.LoginUri);
					WebAccessLinkHelper.AppendQuery(bld, "SAMLRequest", toDeflateEncoded(requestDataStream.ToArray()));
					if (!string.IsNullOrEmpty(result.State))
					{
						WebAccessLinkHelper.AppendQuery(bld, "RelayState", result.State);
					}

					result.Url = bld.Uri;
				}
				else
				{
					result.Url = sso.LoginUri;
					result.PostData = new List<KeyValuePair<string, string>>();

					result.PostData.Add(new KeyValuePair<string, string>("SAMLRequest", Convert.ToBase64String(requestDataStream.ToArray())));
					if (!string.IsNullOrEmpty(result.State))
					{
						result.PostData.Add(new KeyValuePair<string, string>("RelayState", result.State));
					}
				}
			}
			else if (sso.Mode == ClientSsoMode.WsFed)
			{
				var bld = new UriBuilder(sso.LoginUri);
				WebAccessLinkHelper.AppendQuery(bld, "wa", "wsignin1.0");
				WebAccessLinkHelper.AppendQuery(bld, "wctx", result.State ?? string.Empty);
				WebAccessLinkHelper.AppendQuery(bld, "wct", DateTime.UtcNow.ToString("o"));
				if (!sso.LoginUri.Query.Contains("wtrealm="))
				{
					WebAccessLinkHelper.AppendQuery(bld, "wtrealm", sso.AcsUri.AbsoluteUri);
				}

				if (!string.IsNullOrWhiteSpace(defaultUserName) && sso.PassUsername)
				{
					WebAccessLinkHelper.AppendQuery(bld, "username", defaultUserName);
				}

				result.Url = bld.Uri;
			}
			else
			{
				return null;
			}

			return result;
		}

		public byte[] ExtractToken(string url, byte[] postData, IEnumerable<KeyValuePair<string, string>> headers)
		{
			if (new Uri(url).GetLeftPart(UriPartial.Path).TrimEnd('/').Equals(Configuration.AcsUri.GetLeftPart(UriPartial.Path).TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
			{
				var cType = headers.FirstOrDefault(x => string.Equals(x.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Value;
				if (postData != null && cType == "application/x-www-form-urlencoded")
				{
					var query = WebAccessLinkHelper.ParseQuery(Encoding.UTF8.GetString(postData), StringComparer.OrdinalIgnoreCase);

					var state = query[Configuration.Mode == ClientSsoMode.Saml2 ? "RelayState" : "wctx"].FirstOrDefault();
					if (string.IsNullOrEmpty(State) || state == State)
					{
						var req = query[Configuration.Mode == ClientSsoMode.Saml2 ? "SAMLResponse" : "wresult"].FirstOrDefault();
						if (req != null)
						{
							XDocument xdoc;
							if (Configuration.Mode == ClientSsoMode.Saml2)
							{
								xdoc = XDocument.Load(new MemoryStream(Convert.FromBase64String(req)), LoadOptions.PreserveWhitespace);
							}
							else
							{
								xdoc = XDocument.Parse(req, LoadOptions.PreserveWhitespace);
							}
							return assertionToToken(xdoc);
						}
					}
				}
				else if (postData == null && Configuration.Mode == ClientSsoMode.Saml2)
				{
					var query = WebAccessLinkHelper.ParseQuery(new Uri(url).Query, StringComparer.OrdinalIgnoreCase);

					var state = query[Configuration.Mode == ClientSsoMode.Saml2 ? "RelayState" : "wctx"].FirstOrDefault();
					if (string.IsNullOrEmpty(State) || state == State)
					{
						var req = query["SAMLResponse"].FirstOrDefault();
						if (req != null)
						{
							XDocument xdoc;
							xdoc = XDocument.Load(new MemoryStream(fromDeflateEncoded(req)));
							return assertionToToken(xdoc);
						}
					}
				}
			}
			return null;
		}

		static byte[] assertionToToken(XDocument doc)
		{
			var sAssertion = doc.Descendants(XName.Get("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion")).FirstOrDefault()
				?? doc.Descendants(XName.Get("Assertion", "urn:oasis:names:tc:SAML:1.0:assertion")).FirstOrDefault();

			if (sAssertion == null)
			{
				return null;
			}

			var requestDataStream = new MemoryStream();
			var writer = XmlWriter.Create(requestDataStream,
				new XmlWriterSettings
				{
					OmitXmlDeclaration = true, Indent = false, Encoding = new UTF8Encoding(false),
					NewLineHandling = NewLineHandling.None
				});
			sAssertion.WriteTo(writer);
			writer.Flush();
			return requestDataStream.ToArray();
		}

		static string toDeflateEncoded(byte[] request)
		{
			using (var result = new MemoryStream())
			{
				using (var deflateStream = new DeflateStream(result, CompressionMode.Compress))
				{
					deflateStream.Write(request, 0, request.Length);
				}

				return Convert.ToBase64String(result.ToArray());
			}
		}

		static byte[] fromDeflateEncoded(string encoded)
		{
			var sourceArray = Convert.FromBase64String(encoded);
			using (var result = new MemoryStream())
			{
				using (var deflateStream = new DeflateStream(new MemoryStream(sourceArray, false), CompressionMode.Decompress))
				{
					deflateStream.CopyTo(result, sourceArray.Length);
					deflateStream.Close();
				}

				return result.ToArray();
			}
		}
	}
}
