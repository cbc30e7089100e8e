/*
 * Hooks into every client call to the service. An endpoint behaviour registers a message inspector
 * that works in two steps. Before each request, it takes per-call data from an OpContextProvider
 * found on the current OperationContext and writes a client info header, a security token header,
 * and an optional cookie. After each reply, it stores the server time from a
 * ServerInfo header back into that same provider. Platform-dependent steps go through a WcfQuirks
 * instance. For Mono, a ClientBase subclass and a matching ChannelFactory route channel creation
 * to one registered per-contract client and invoke operations by name.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal {
	/// <summary>
	/// The root name and namespace are the same strings that BeforeSendRequest passes to
	/// CreateHeader, so change them together.
	/// </summary>
	[XmlRootAttribute("ClientInfo", Namespace = "http://sdx.obrabex.com/namespace/clientinfo/1")]
	public class ClientInfoWrapper {
		public ClientInfo Info;
	}

	/// <summary>Client endpoint behavior to inspect all messages.</summary>
	internal class CpMessageInspector : IClientMessageInspector, IEndpointBehavior {
		/// <summary>
		/// All platform-dependent calls of this inspector go through this instance: binding
		/// parameters, inspector registration and security header handling after a reply.
		/// </summary>
		private readonly WcfQuirks _wcf;


		/// <summary>Constructor</summary>
		public CpMessageInspector(WcfQuirks wcf) {
			_wcf = wcf;
		}

		/// <summary>Client behaviour: After a reply has been received from a CP Web service.</summary>
		/// <param name='reply'>Reply.</param>
		/// <param name='correlationState'>State.</param>
		public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState) {
			// FindHeader returns -1 when the reply has no ServerInfo header, and it throws if the
			// header appears more than once. An absent header therefore leaves ServerTime
			// untouched.
			var i = reply.Headers.FindHeader("ServerInfo", "http://sdx.obrabex.com/namespace/cp/1");
			if (i != -1) {
				// Current is null outside an operation context scope. The null-conditional then
				// yields null, and the header is not read.
				OpContextProvider p = OperationContext.Current?.Extensions.Find<OpContextProvider>();
				if (p != null) {
					using (XmlDictionaryReader r = reply.Headers.GetReaderAtHeader(i)) {
						// A new XmlSerializer reads the header body from the reader positioned at
						// it. A null result sets ServerTime to null rather than keeping the
						// earlier value.
						cp.v1.ServerInfo s = (cp.v1.ServerInfo)(new XmlSerializer(typeof(cp.v1.ServerInfo)).Deserialize(r));
						p.ServerTime = s?.ServerTimeUtc;
					}
				}
			}

			// This runs for every reply, whether or not a ServerInfo header or a provider was
			// found.
			_wcf.DoneWithSecurityHeader(reply.Headers);
		}

		/// <summary>Client behaviour: Before a request to a CP Web service.</summary>
		/// <param name='request'>Request.</param>
		/// <param name='channel'>Channel.</param>
		public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel) {
			// Every call must run where the current OperationContext carries an OpContextProvider
			// extension, because the client info, token and cookie all come from it. Without the
			// extension, the call fails here before anything is sent.
			OpContextProvider p = OperationContext.Current?.Extensions.Find<OpContextProvider>();
			if (p == null) {
				throw new InvalidOperationException("Operation context is not set");
			}

			// Add the 'ClientInfo' header to the outgoing request.
			request.Headers.Add(
				System.ServiceModel.Channels.MessageHeader.CreateHeader(
					"ClientInfo",
					"http://sdx.obrabex.com/namespace/clientinfo/1",
					new ClientInfoWrapper { Info = p.ClientInfo },
					new CustomXmlObjectSerializer<ClientInfoWrapper>(),
					false));

			// Add the 'Security' header to the outgoing request.
			request.Headers.Add(new SecurityHeader { Token = p.Token });

			// The HTTP request property carries the cookie.
			System.ServiceModel.Channels.HttpRequestMessageProperty m;
			// An HTTP request property already on the message is reused, so headers set earlier on
			// it are kept. Otherwise, a new property is attached under the same key.
			if (request.Properties.Keys.Contains(System.ServiceModel.Channels.HttpRequestMessageProperty.Name)) {
				m = (System.ServiceModel.Channels.HttpRequestMessageProperty)request.Properties[System.ServiceModel.Channels.HttpRequestMessageProperty.Name];
			} else {
				m = new System.ServiceModel.Channels.HttpRequestMessageProperty();
				request.Properties[System.ServiceModel.Channels.HttpRequestMessageProperty.Name] = m;
			}
			// WCF writes the content type itself: application/soap+xml; charset=utf-8; action="..."

			// Set the cookie
			if (p.Cookie != null) {
				// A null Cookie leaves any Cookie header already on the property as it was.
				m.Headers[HttpRequestHeader.Cookie] = p.Cookie;
			}

			// No correlation state is kept, so AfterReceiveReply always gets null for
			// correlationState from this inspector.
			return null;
		}

		/// <summary>Endpoint behaviour: Return custom binding parameters for this client endpoint behavior.</summary>
		/// <param name='endpoint'>Endpoint.</param>
		/// <param name='bindingParameters'>Collection.</param>
		public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters) {
			// Every parameter from _wcf is added. The collection is keyed by type, so adding a
			// type that is already present throws.
			foreach (object thisParameter in _wcf.GetEndpointBindingParameters()) {
				bindingParameters.Add(thisParameter);
			}
		}

		/// <summary>Endpoint behaviour: Apply this client behavior to the Client Runtime.</summary>
		/// <param name='endpoint'>Endpoint.</param>
		/// <param name='clientRuntime'>Runtime.</param>
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
			// Registration goes through _wcf rather than straight to clientRuntime. Without this
			// call, neither BeforeSendRequest nor AfterReceiveReply runs.
			_wcf.AddClientMessageInspector(clientRuntime, this);
		}

		/// <summary>Endpoint behaviour: Apply this client behavior to the Dispatch Runtime.</summary>
		/// <param name='endpoint'>Endpoint.</param>
		/// <param name='endpointDispatcher'>Dispatcher.</param>
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
		}

		/// <summary>Endpoint behaviour: Apply changes to the endpoint behave.</summary>
		/// <param name='endpoint'>Endpoint.</param>
		public void Validate(ServiceEndpoint endpoint) {
		}
	}

	/// <summary>MessageEncoderFactory for custom encoder.</summary>
	public class CustomTextMessageEncoderFactory : System.ServiceModel.Channels.MessageEncoderFactory {
		/// <summary>Default messages encoder.</summary>
		public override System.ServiceModel.Channels.MessageEncoder Encoder {
			get;
		}

		/// <summary>Message version.</summary>
		public override System.ServiceModel.Channels.MessageVersion MessageVersion {
			get;
		}

		/// <summary>Media type.</summary>
		public string MediaType {
			get;
		}

		/// <summary>Character set.</summary>
		public string CharSet {
			get;
		}

		/// <summary>Callback for an outgoing message.</summary>
		public System.Predicate<XmlDocument> OnBeforeWrite {
			// Unlike the get-only properties, the two callbacks can be assigned after
			// construction. They are null until assigned.
			get;
			set;
		}

		/// <summary>Callback for an incoming message.</summary>
		public System.Predicate<XmlDocument> OnBeforeRead {
			get;
			set;
		}

		/// <summary>Constructor.</summary>
		internal CustomTextMessageEncoderFactory(string mediaType, string charSet, System.ServiceModel.Channels.MessageVersion version) {
			// MessageVersion, MediaType and CharSet are set before the encoder is built because it
			// receives this factory and may read them then. The get-only properties cannot change
			// afterwards.
			MessageVersion = version;
			MediaType = mediaType;
			CharSet = charSet;
			Encoder = new CustomTextMessageEncoder(this);
		}
	}

	/// <summary>
	/// Subclasses supply Create, which becomes the only channel source for both this client and
	/// MonoQuirksChannelFactory.
	/// </summary>
	internal abstract class MonoClientBaseQuirk<I> : ClientBase<I> where I : class {
		public MonoClientBaseQuirk(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress, ChannelFactory<I> msg) :
			base(binding, remoteAddress) {
			//Accessing the 'private ChannelFactory<I> factory' field can casue odd race conditions on XamarinMac. Instead we just use the field info to set it.
			var factoryField = typeof(ClientBase<I>).GetField("factory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			// GetField returns null when this runtime's ClientBase has no such field. The
			// assignment is then skipped, and the base keeps the factory that its own constructor
			// made.
			factoryField?.SetValue(this, msg);
		}

		/// <summary>
		/// Every channel request from ClientBase is routed to Create.
		/// </summary>
		protected override I CreateChannel() {
			return Create();
		}

		public abstract I Create();

		/// <summary>
		/// These helpers let generated channel classes call operations by name: synchronously
		/// through a reflected Invoke, or asynchronously through ChannelBase's BeginInvoke and
		/// EndInvoke.
		/// </summary>
		protected class SyncChannelBase<T1> : ChannelBase<T1> where T1 : class {
			protected SyncChannelBase(ClientBase<T1> client) : base(client) {
			}

			#region Non Generic Invoke

			protected void InvokeSync(string methodName, params object[] parameters) {
				// The result is discarded. With R as object, a null result passes through the
				// cast.
				InvokeSync<object>(methodName, parameters);
			}

			#endregion

			#region Non Generic Invoke (with return value)

			protected R InvokeSync<R>(string methodName, params object[] parameters) {
				// The search covers the runtime type's public and non-public instance methods,
				// including inherited non-private ones. The first method named Invoke is called
				// with the method name and the argument array as its two arguments. When several
				// overloads exist, the one that reflection lists first is used.
				foreach (var mi in GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)) {
					if (mi.Name == "Invoke") {
						// When R is a value type, a null result makes this unboxing cast throw.
						return (R) mi.Invoke(this, new object[] { methodName, parameters });
					}
				}

				throw new NotImplementedException("Invoke not found. Either avoid calling synchronous methods, or use the following linker.xml.\r\n" +
					"\r\n" +
					"See https://docs.microsoft.com/en-us/xamarin/cross-platform/deploy-test/linker .\r\n" +
					"\r\n" +
					"<linker>\r\n" +
					"    <assembly fullname='System.ServiceModel'>\r\n" +
					"        <type fullname = 'System.ServiceModel.ClientBase*' >\r\n" +
					"            <method name = 'Invoke' />\r\n" +
					"        </type >\r\n" +
					"    </assembly >\r\n" +
					"</linker >\r\n");
			}

			#endregion

			#region Non Generic Begin

			protected IAsyncResult InvokeBegin(string name, AsyncCallback callback, object asyncState,
				params object[] originalParams) {
				//Remove Begin if needed
				if (name.StartsWith("Begin")) {
					// For example, BeginGetUser becomes GetUser, the plain operation name that
					// BeginInvoke expects. A name without the prefix passes unchanged.
					name = name.Substring(5);
				}

				return base.BeginInvoke(name, originalParams, callback, asyncState);
			}

			#endregion

			#region Non Generic End

			protected void InvokeEnd(string name, IAsyncResult result) {
				InvokeEnd<object>(name, result);
			}

			#endregion

			#region Non Generic End (with return value)

			protected R InvokeEnd<R>(string name, IAsyncResult result) {
				//Remove End if needed
				if (name.StartsWith("End")) {
					// For example, EndGetUser becomes GetUser, the same name InvokeBegin used, so
					// both halves address one operation.
					name = name.Substring(3);
				}

				// The empty array collects no out arguments, so only the return value comes back.
				var outputs = new object[0];
				var returnValue = base.EndInvoke(name, outputs, result);

				return (R) returnValue;
			}

			#endregion
		}
	}

	internal class MonoQuirksChannelFactory<I> : ChannelFactory<I> where I : class {
		/// <summary>
		/// This is the one client from which every channel of this factory is made.
		/// </summary>
		private readonly MonoClientBaseQuirk<I> _pc;

		public MonoQuirksChannelFactory(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : base(binding, remoteAddress) {
			// The base constructor has already run, but _pc is set only after the registered
			// delegate returns. That delegate must therefore not reach CreateChannel on this
			// factory.
			_pc = MonoQuirksRegistry.GetQuirksFactory<I>().Invoke(binding, remoteAddress, this);
		}

		public override I CreateChannel(System.ServiceModel.EndpointAddress address, Uri via) {
			// The address and via arguments are ignored, and every channel comes from the client
			// built in the constructor.
			return _pc.Create();
		}
	}
}
