/*
 * Names one stored file: its storage type and a name (which may hold sub folders). The text form
 * is "Type/Name", which Parse reads back.
 */
using System;

namespace Obrabex.Mobile.Common.Contracts
{
    public class StorageKey
    {
        public StorageKey(StorageType type, string name)
        {
            Type = type;
            Name = name;
        }

        public StorageType Type { get; }
        public string Name { get; }

        public override string ToString()
        {
            return $"{Type}/{Name}";
        }

        public static StorageKey Parse(string key)
        {
            var idx = key.IndexOf('/');
            if (idx < 0)
                throw new FormatException($"Not a storage key: [{key}]");

            return new StorageKey((StorageType)Enum.Parse(typeof(StorageType), key.Substring(0, idx)), key.Substring(idx + 1));
        }

        public override bool Equals(object obj)
        {
            return obj is StorageKey other && other.Type == Type && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
