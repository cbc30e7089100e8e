/*
 * Carries an offline-access fault sub-code together with the policy note ids and restrictions of
 * the record involved, and keeps all three through serialization.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using Obrabex.Sdx.ClientServer.CommonData;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    [Serializable]
    public class OfflineMediaException : Exception
    {
        public CPFaultSubCode FaultSubCode;
        public string[] Restrictions;
        public string[] PolicyNoteIds;

        public OfflineMediaException()
        {

        }

        public OfflineMediaException(string message, CPFaultSubCode faultSubCode, string[] policyNoteIds, string[] restrictions)
            : base(message)
        {
            this.FaultSubCode = faultSubCode;
            this.PolicyNoteIds = policyNoteIds;
            this.Restrictions = restrictions;
        }
        protected OfflineMediaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // A null stored code leaves FaultSubCode null; otherwise it is rebuilt from the
            // sub-code string that GetObjectData writes.
            string s = info.GetString("_code");
            if (s != null)
                this.FaultSubCode = new CPFaultSubCode(s);
            this.Restrictions = (string[])info.GetValue("_restrictions", typeof(string[]));
            this.PolicyNoteIds = (string[])info.GetValue("_policyNoteIds", typeof(string[]));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored as its SubCode string so the serialization constructor can rebuild it.
            info.AddValue("_code", this.FaultSubCode == null ? null : this.FaultSubCode.SubCode);
            info.AddValue("_restrictions", this.Restrictions);
            info.AddValue("_policyNoteIds", this.PolicyNoteIds);
        }
    }
}
