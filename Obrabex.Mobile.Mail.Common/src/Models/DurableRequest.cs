/*
 * Models queued requests that can be retried: a scheduling token, an untyped request whose payload
 * and type names survive JSON round trips, a typed wrapper that turns a deserialized JObject
 * payload back into T, and the callback that reports the outcome. A typed request is usually built
 * from an untyped one through the copy constructor, which copies the fields and converts Data.
 * RequestData and Data stay linked through the typed setter, which also records the payload's
 * runtime type name and assembly name.
 */
using System.Reflection;
using Exception = System.Exception;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class DurableRequest : DurableRequestToken, Contracts.IDurableRequest
    {
        public DurableRequest() {}

        /// <summary>
        /// Each field is assigned from the source, and Data and Callback end up as the same
        /// references the source holds.
        /// </summary>
        protected DurableRequest(DurableRequest request) : this()
        {
            RequestId = request.RequestId;
            RequestedOn = request.RequestedOn;
            RequestTypeName = request.RequestTypeName;
            RequestAssemblyName = request.RequestAssemblyName;
            NextActive = request.NextActive;
            LastAttempted = request.LastAttempted;
            Active = request.Active;
            RetryCount = request.RetryCount;
            Tag = request.Tag;
            Data = request.Data;
            Callback = request.Callback;
        }

        /// <summary>
        /// NullValueHandling.Ignore leaves this property out of the JSON when it is null; the same
        /// applies to Data and both type names.
        /// </summary>
        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public DurableRequestCallback Callback { get; set; }

        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object Data { get; internal set; }

        /// <summary>
        /// The full type name of the type contained in <see cref="Data"/>
        /// </summary>
        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RequestTypeName { get; set; }

        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RequestAssemblyName { get; set; }

        /// <summary>
        /// Returns Data only when it already is a T; a payload still held as a JObject after
        /// deserialization yields default(T) here unless T is JObject.
        /// </summary>
        public T DataAs<T>()
        {
            if(Data is T)
            {
                return (T)Data;
            }
            return default(T);
        }
    }

    /// <summary>
    /// Scheduling and retry state shared by every durable request.
    /// </summary>
    public class DurableRequestToken : Contracts.IDurableRequestToken
    {
        public bool Active { get; set; }

        public System.DateTime? LastAttempted { get; set; }

        public System.DateTime NextActive { get; set; }

        public System.DateTime RequestedOn { get; set; }

        public System.Guid RequestId { get; set; }

        public int RetryCount { get; set; }

        public string Tag { get; set; }
    }

    public class DurableRequest<T> : DurableRequest
    {
        private T _requestData;

        public DurableRequest() {}

        /// <summary>
        /// The base copy runs first; RequestData then replaces Data with the converted value and
        /// rewrites the type names. A JObject is converted via ToObject; anything else is cast
        /// directly, which throws InvalidCastException for a different type.
        /// </summary>
        public DurableRequest(DurableRequest request) : base(request)
        {
            if(request.Data is Newtonsoft.Json.Linq.JObject o)
            {
                RequestData = o.ToObject<T>();
            }
            else
            {
                RequestData = (T)request.Data;
            }
        }

        /// <summary>
        /// Not serialized itself; its value travels in Data.
        /// </summary>
        [JsonIgnore]
        public T RequestData 
        { 
            get
            {
                // A JObject payload is converted once and cached; later reads return the cached
                // object.
                if(_requestData == null && Data is Newtonsoft.Json.Linq.JObject o)
                {
                    _requestData = o.ToObject<T>();
                }
                return _requestData;
            }
            set
            {
                // Data is updated on every set. Setting null clears Data but leaves the earlier
                // type names in place.
                _requestData = value;
                Data = _requestData;
                if(_requestData != null)
                {
                    // Uses the runtime type, so a subclass of T is recorded as that subclass.
                    var type = _requestData.GetType();
                    RequestAssemblyName = type.Assembly.FullName;
                    RequestTypeName = type.FullName;
                }
            }
        }
    }

    /// <summary>
    /// Outcome of a durable request. Only DispatchedAt, Error, Result and Status are serialized;
    /// the JsonIgnore members are set locally.
    /// </summary>
    public class DurableRequestCallback
    {
        public System.DateTimeOffset DispatchedAt { get; set; }

        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Newtonsoft.Json.Linq.JObject Error { get; set; }

        /// <summary>
        /// A whitespace-only Result counts as no result.
        /// </summary>
        [JsonIgnore]
        public bool HasResult => !string.IsNullOrWhiteSpace(Result);

        /// <summary>
        /// Either a recorded exception or an Error status marks the callback as failed.
        /// </summary>
        [JsonIgnore]
        public bool IsError => Error != null || Status == DurableRequestCallbackStatus.Error;

        [JsonIgnore]
        public System.DateTime RequestedOn { get; set; }

        [JsonIgnore]
        public System.Guid RequestId { get; set; }

        public string Result { get; set; }

        [JsonIgnore]
        public int RetryCount { get; set; }

        /// <summary>
        /// Used to decide on the Result type and provide the receiver some context
        /// </summary>
        public DurableRequestCallbackStatus Status { get; set; }

        [JsonIgnore]
        public string Tag { get; set; }

        /// <summary>
        /// A null exception leaves any existing Error as it was.
        /// </summary>
        public void SetError(Exception ex)
        {
            if (ex == null)
            {
                return;
            }
            Error = ProcessException(ex);
        }

        /// <summary>
        /// Builds Message, StackTrace and Source and recurses into inner exceptions, so an
        /// exception wrapping one inner exception yields an object with one nested InnerException
        /// object.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ProcessException(Exception ex)
        {
            var jobj = new Newtonsoft.Json.Linq.JObject
            {
                {"Message", ex.Message},
                {"StackTrace", ex.StackTrace},
                {"Source", ex.Source}
            };
            if (ex.InnerException != null)
            {
                jobj.Add("InnerException", ProcessException(ex.InnerException));
            }
            return jobj;
        }
    }
}
