// Stand-in for the ESI server's policy notes: the notes of the PolicyNotes element of policies.xml, which the server
// keeps (Synchronize sends none). A package of a classification that a note names in RequiredFor opens only once each
// such note comes accepted: a plain note by its id, a question note by the accept string of its Answer (which stays on
// the server) as 016 PolicyNoteExtensions.GetAcceptString makes it: "id:salt|SHA-256 of id, salt and normalized answer".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CSLib.Extensions;

namespace EsiServer
{
    public class PolicyNotes
    {
        readonly List<(PolicyNote Note, string[] RequiredFor, string Answer)> _notes;

        public PolicyNotes(XElement element) =>
            _notes = (element?.Elements() ?? Enumerable.Empty<XElement>()).Select(e => ((PolicyNote)new XmlSerializer(typeof(PolicyNote)).Deserialize(e.CreateReader()),
                ((string)e.Attribute("RequiredFor") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries), (string)e.Element("Answer"))).ToList();

        public PolicyNote[] Get(string[] ids) => _notes.Where(n => ids?.Contains(n.Note.Id) == true).Select(n => n.Note).ToArray();

        static bool answered(PolicyNote note, string answer, string given)
        {
            var parts = given.Split(':', '|');
            return parts.Length == 3 && Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(note.Id).Concat(Convert.FromBase64String(parts[1]))
                .Concat(Encoding.UTF8.GetBytes(answer.NormalizeAnswer(note.Normalizations))).ToArray())) == parts[2];
        }

        /// <summary>Refuses access until every note that the classification requires comes accepted, a question's with its answer.</summary>
        public void Check(string classificationId, string[] accepted)
        {
            var required = _notes.Where(n => n.RequiredFor.Contains(classificationId)).ToList();
            var given = required.Select(n => (n.Note, n.Answer, Given: accepted?.FirstOrDefault(a => a.Split(':')[0] == n.Note.Id))).ToList();
            var refusal = given.Any(g => g.Given == null) ? (CPFaultSubCode.PolicyNoteMustBeAccepted, "Policy notes must be accepted.")
                : given.Any(g => g.Answer != null && !answered(g.Note, g.Answer, g.Given)) ? (CPFaultSubCode.PolicyNoteInvalidAnswer, "The answer is not valid.")
                : ((CPFaultSubCode)null, null);
            if (refusal.Item1 != null)
                throw new EsiFault(CPFaultCode.AccessDenied, refusal.Item1, refusal.Item2, new CPFaultDetails { RequiredPolicyNotes = required.Select(n => n.Note.Id).ToArray() });
        }
    }
}
