/*
 * Produces the lookup form of a node or stream name: Unicode normalization form C, upper-cased
 * with the invariant culture when the container ignores case.
 */
using System;
using System.Globalization;

namespace Obrabex.Sdx.Container.Details
{
    /// <summary>
    /// Normalized file name.
    /// </summary>
    internal class NormalizedName
    {
        public string Name;

        public NormalizedName(string fileName, bool upperCase)
        {
            Name = Normalize(fileName, upperCase);
        }

        public static string Normalize(string fileName, bool upperCase)
        {
            // Null and empty both map to the empty string, which is the key of an unnamed stream.
            if (string.IsNullOrEmpty(fileName))
                return string.Empty;

            string n = fileName.Normalize();

            if (upperCase)
                n = n.ToUpper(CultureInfo.InvariantCulture);

            return n;
        }
    }
}
