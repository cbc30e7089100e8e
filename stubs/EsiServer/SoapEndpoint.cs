// Stand-in for the ESI server's SOAP 1.2 endpoint: reads the action, the ClientInfo and wsse UsernameToken
// headers and the RequestId cookie, derives the per-call key (SHA-256 of the request id's 16 bytes and the client
// cookie) that protects the password and the secrets of the bodies, reads and writes the bodies with the
// XmlSerializer as the cp/1 contracts declare them, and answers failures with SOAP 1.2 faults (CPFaultDetails).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Http;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace EsiServer
{
    class SoapEndpoint
    {
        const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        const string Cp = "http://sdx.obrabex.com/namespace/cp/1";
        static readonly Type[] s_contracts = { typeof(IPing), typeof(IAccount), typeof(IAccountRegistration), typeof(IMediaAccess), typeof(IMedia) };
        static readonly ConcurrentDictionary<MethodInfo, XmlSerializer[]> s_serializers = new ConcurrentDictionary<MethodInfo, XmlSerializer[]>();

        readonly EsiService _service;
        readonly TextWriter _log;

        public SoapEndpoint(EsiService service, TextWriter log)
        {
            _service = service;
            _log = log;
        }

        /// <summary>The request and the response wrapper of an operation, document/literal wrapped in the cp/1 namespace.</summary>
        static XmlSerializer[] serializers(MethodInfo operation) => s_serializers.GetOrAdd(operation, m =>
        {
            var importer = new XmlReflectionImporter(null, Cp);
            var request = importer.ImportMembersMapping(m.Name, Cp, m.GetParameters()
                .Select(p => new XmlReflectionMember { MemberName = p.Name, MemberType = p.ParameterType, XmlAttributes = new XmlAttributes(p) }).ToArray(), true);
            var response = importer.ImportMembersMapping(m.Name + "Response", Cp, m.ReturnType == typeof(void) ? new XmlReflectionMember[0] :
                new[] { new XmlReflectionMember { MemberName = m.Name + "Result", MemberType = m.ReturnType, XmlAttributes = new XmlAttributes(m.ReturnParameter) } }, true);
            return XmlSerializer.FromMappings(new[] { request, response });
        });

        static string value(XDocument doc, string localName) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

        public async Task Handle(HttpContext context, byte[] crl, string crlPath)
        {
            if (HttpMethods.IsGet(context.Request.Method))
            {
                context.Response.StatusCode = context.Request.Path == crlPath ? 200 : 404;
                context.Response.ContentType = "application/pkix-crl";
                if (context.Request.Path == crlPath)
                    await context.Response.Body.WriteAsync(crl);
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            var (status, envelope) = answer(context.Request.ContentType ?? "", context.Request.Headers.Cookie.ToString(), body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/soap+xml; charset=utf-8";
            await context.Response.WriteAsync(envelope);
        }

        (int, string) answer(string contentType, string cookie, string body)
        {
            var action = Regex.Match(contentType, "action=\"?([^\";]*)").Groups[1].Value;
            var contract = action.Split('/').Reverse().Skip(1).FirstOrDefault();
            var operationName = action.Split('/').Last();
            try
            {
                var doc = XDocument.Parse(body);
                var info = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Info");
                var requestId = Guid.Parse(Regex.Match(cookie, "RequestId=01/([0-9a-fA-F-]{36})").Groups[1].Value);
                using (var key = Secret.FromByteArray(SHA256.HashData(requestId.ToByteArray().Concat(Encoding.UTF8.GetBytes((string)info?.Attribute("cookie") ?? "")).ToArray()), SecretProtection.None))
                using (new SecretSerializerXmlContext(key))
                {
                    var password = value(doc, "Password");
                    if (SecretSerializerXmlContext.IsProtected(password))
                        using (var secret = SecretSerializerXmlContext.FromString(password))
                        using (var plain = secret.Copy().Unprotect())
                            password = plain.ToUnprotectedString();

                    var operation = s_contracts.FirstOrDefault(c => c.Name == contract)?.GetMethod(operationName)
                        ?? throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.InvalidParameter, "Unknown action " + action);
                    var implementation = typeof(EsiService).GetMethod(operationName, operation.GetParameters().Select(p => p.ParameterType).ToArray())
                        ?? throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.InvalidParameter, "Not supported here: " + action);
                    var serializers = SoapEndpoint.serializers(operation);
                    var call = doc.Root.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
                    var arguments = (object[])serializers[0].Deserialize(XmlReader.Create(new StringReader(call.ToString())));

                    object result;
                    lock (_service)
                    {
                        EsiService.Caller = new Caller
                        {
                            Account = _service.Authenticate(contract, operationName, value(doc, "Username"), password),
                            ClientInfo = (string)info?.Attribute("type") + "|" + (string)info?.Attribute("version")
                        };
                        try
                        {
                            result = implementation.Invoke(_service, arguments);
                        }
                        catch (TargetInvocationException e)
                        {
                            throw e.InnerException;
                        }
                    }

                    var reply = new StringBuilder();
                    using (var writer = XmlWriter.Create(reply, new XmlWriterSettings { OmitXmlDeclaration = true }))
                        serializers[1].Serialize(writer, operation.ReturnType == typeof(void) ? new object[0] : new[] { result });
                    return (200, envelope(reply.ToString()));
                }
            }
            catch (Exception e)
            {
                var fault = e as EsiFault ?? new EsiFault(CPFaultCode.InternalError, CPFaultSubCode.GeneralFailure, "Internal error", new CPFaultDetails { SuggestedActions = CPSuggestedFaultActions.Retry });
                _log.WriteLine($"{DateTime.UtcNow:u} {contract}.{operationName}: {fault.Code.Code}/{fault.SubCode.SubCode}: {e.Message}");
                if (!(e is EsiFault))
                    _log.WriteLine(e);
                _log.Flush();
                return (500, this.fault(fault));
            }
        }

        static string envelope(string body) =>
            $"<s:Envelope xmlns:s=\"{Soap}\"><s:Header/><s:Body>{body}</s:Body></s:Envelope>";

        string fault(EsiFault fault)
        {
            var detail = new StringBuilder();
            using (var writer = XmlWriter.Create(detail, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new DataContractSerializer(typeof(CPFaultDetails)).WriteObject(writer, fault.Details);
            var text = System.Security.SecurityElement.Escape(fault.Message);
            return envelope($"<s:Fault><s:Code><s:Value>s:{(fault.Code == CPFaultCode.InternalError ? "Receiver" : "Sender")}</s:Value>" +
                $"<s:Subcode><s:Value xmlns:c=\"{Cp}\">c:{fault.Code.Code}</s:Value><s:Subcode><s:Value xmlns:c=\"{Cp}\">c:{fault.SubCode.SubCode}</s:Value></s:Subcode></s:Subcode></s:Code>" +
                $"<s:Reason><s:Text xml:lang=\"en\">{text}</s:Text></s:Reason><s:Detail>{detail}</s:Detail></s:Fault>");
        }
    }
}
