/*
 * Carries a connection-point fault as an exception. The internal constructor takes the message,
 * code and action from a FaultException and, when a detail object is supplied, the suggested
 * actions and details from it. The serialization constructor and GetObjectData write and read back
 * those two extra fields. CPFaultCode and CPFaultSubCode read the names one and two subcode levels
 * below Code, and the Is and IsSubCode helpers compare against them.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.ServiceModel;

using Obrabex.Sdx.ClientServer.CommonData;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    [Serializable]
    public class ConnectionPointException : SoapException
    {
        string _details;
        SuggestedActions _actions;

        internal ConnectionPointException(FaultException original, cp.v1.CPFaultDetails moreInfo)
            : base(original.Message, original.Code, original.Action)
        {
            // With no detail object, _actions keeps its default of zero and _details stays null.
            if (moreInfo != null)
            {
                _actions = (SuggestedActions)moreInfo.SuggestedActions;
                _details = moreInfo.Details;
            }
        }

        protected ConnectionPointException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key names and the byte type must match what GetObjectData writes, or
            // deserialization cannot find the values.
            _actions = (SuggestedActions)info.GetByte("_actions");
            _details = info.GetString("_details");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_actions", (byte)_actions);
            info.AddValue("_details", _details);
            base.GetObjectData(info, context);
        }

        public string Details
        {
            get { return _details; }
        }

        public SuggestedActions SuggestedActions
        {
            get { return _actions; }
        }

        public CPFaultCode CPFaultCode
        {
            // A new value is built on each read from the name of the first nested subcode.
            get { return new CPFaultCode(Code.SubCode.Name); }
        }

        public CPFaultSubCode CPFaultSubCode
        {
            // Reads two subcode levels down, so the fault code needs a subcode that itself has a
            // subcode.
            get { return new CPFaultSubCode(Code.SubCode.SubCode.Name); }
        }

        public bool Is(CPFaultCode code)
        {
            return CPFaultCode == code;
        }

        public bool Is(CPFaultCode code, CPFaultSubCode subcode)
        {
            // True only when both the code and the subcode match.
            return CPFaultCode == code && CPFaultSubCode == subcode;
        }

        public bool IsSubCode(CPFaultSubCode subcode)
        {
            return CPFaultSubCode == subcode;
        }
    }
}
