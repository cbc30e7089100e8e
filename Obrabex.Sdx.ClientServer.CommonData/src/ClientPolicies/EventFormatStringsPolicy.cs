/*
 * Maps numeric event codes to composite format strings and fills them with string inserts.
 * EventFormatStringsPolicy keeps its entries in a private dictionary keyed by EventCode and
 * exposes them to XML serialization only through the Strings array, whose setter rebuilds the
 * dictionary. Format and FindFormat then look entries up by code.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    public class EventFormatString
    {
        public int EventCode;
        public string FormatSpec;

        /// <summary>
        /// Passes the inserts as string.Format arguments, so {0} takes the first one. inserts must
        /// be non-null, and a placeholder index beyond the number of inserts throws
        /// FormatException.
        /// </summary>
        public string Format(string[] inserts)
        {
            object[] objArray = new object[inserts.Length];
            int objArrayIndex = 0;
            foreach (string insert in inserts)
            {
                objArray[objArrayIndex++] = insert;
            }

            string s = string.Format(FormatSpec, objArray);
            return s;
        } //Format

    } //EventFormatString


    [Serializable]
    [PolicyType("EventFormatStringsPolicy")]
    [XmlRoot(Namespace = ClientPolicies.DefaultNamespace)]
    public class EventFormatStringsPolicy : Policy
    {
        /// <summary>
        /// Private and ignored by XmlSerializer; it is filled only through the Strings setter.
        /// </summary>
        [XmlIgnore]
        Dictionary<int, EventFormatString> Dictionary = new System.Collections.Generic.Dictionary<int, EventFormatString>();

        /// <summary>
        /// The getter returns a fresh array in dictionary enumeration order. The setter clears
        /// first, and for duplicate codes the last entry wins.
        /// </summary>
        public EventFormatString[] Strings
        {
            get
            {
                EventFormatString[] outArray = new EventFormatString[this.Dictionary.Values.Count];
                int index = 0;
                foreach (EventFormatString item in this.Dictionary.Values)
                {
                    outArray[index] = item;
                    ++index;
                }
                return outArray;
            } //get
            set
            {
                this.Dictionary.Clear();
                foreach (EventFormatString item in value)
                {
                    this.Dictionary[item.EventCode] = item;
                }
            } //set
        } //Strings

        /// <summary>
        /// Returns null for an unknown code rather than throwing.
        /// </summary>
        public string Format (int eventCode, string[] inserts)
		{
            EventFormatString eventFormatString;
            bool found = Dictionary.TryGetValue(eventCode, out eventFormatString);
			if (!found)
				return null;
			return eventFormatString.Format(inserts);
		} //Format

		public EventFormatString FindFormat (int eventCode)
		{
            EventFormatString eventFormatString;
            bool found = Dictionary.TryGetValue(eventCode, out eventFormatString);
			if (!found)
				return null;
			return eventFormatString;
		} //FindFormat

    } //EventFormatStringsPolicy
} //ClientPolicies
