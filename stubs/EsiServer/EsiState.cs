// Stand-in for the ESI server's database: accounts and registered packages (keys, properties, audit events and
// access requests), kept as one XML file (state.xml) in the data folder and written out on every change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace EsiServer
{
    public class EsiState
    {
        public byte[] TokenKey;
        public Guid OrganizationId;
        public List<Account> Accounts = new List<Account>();
        public List<Package> Packages = new List<Package>();

        static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(EsiState));

        public static EsiState Load(string file)
        {
            if (File.Exists(file))
                using (var stream = File.OpenRead(file))
                    return (EsiState)s_serializer.Deserialize(stream);
            var state = new EsiState { TokenKey = new byte[32], OrganizationId = Guid.NewGuid() };
            System.Security.Cryptography.RandomNumberGenerator.Fill(state.TokenKey);
            return state;
        }

        public void Save(string file)
        {
            using (var stream = File.Create(file + ".tmp"))
                s_serializer.Serialize(stream, this);
            File.Move(file + ".tmp", file, true);
        }
    }

    public class Account
    {
        public Guid UserId;
        public string Email;
        public string GivenName;
        public string Surname;
        public string Country;
        public byte[] Salt;
        public byte[] PasswordHash;
        public bool Active;
        public string ActivationCode;
        public DateTime? DeletionRequestedUtc;

        public string DisplayName => (GivenName + " " + Surname).Trim();
    }

    public class Package
    {
        public MediaId Id;
        public string Owner;
        public DEMType DEMType;
        public byte[] Key;
        public MediaStatus Status;
        public MediaProperties Properties;
        public MediaContents Contents;
        public DateTime RegistrationUtc;
        public DateTime? LastAccessUtc;
        public DateTime? LastUpdateUtc;
        public List<Event> Events = new List<Event>();
        public List<AccessRequest> AccessRequests = new List<AccessRequest>();
    }
}
