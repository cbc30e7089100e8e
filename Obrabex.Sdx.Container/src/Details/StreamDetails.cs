/*
 * Holds the mutable record of one stream in a Node's stream map: its name, algorithm, hash, source
 * hint, extra value and where its bytes sit in the container.
 */
using JetBrains.Annotations;

namespace Obrabex.Sdx.Container.Details
{
    /// <summary>
    /// Class describes stream in <see cref="Container"/>. See <see cref="StreamInfo"/>.
    /// </summary>
    internal class StreamDetails
    {
        [NotNull]
        public string Name;

        /// <summary>
        /// The algorithm used to process the stream. Certain algorithms may not be allowed in a container (in that 
        /// case method's call will fail).
        /// </summary>
        public AlgorithmId Algorithm;
        public byte[] Hash;
        public object SourceHint;
        public uint Extra;

        /// <summary>
        /// -1 means no bytes in the container; new details start this way.
        /// </summary>
        public long StreamOffset = -1;
        public long StreamLength = -1;
        /// <summary>
        /// True while the data still comes from SourceHint through the InfoProvider; false for
        /// streams loaded from the container or merged into it.
        /// </summary>
        public bool IsNew = true;

        public StreamDetails()
        {
            
        }
        
        /// <summary>
        /// The hash is cloned, and SourceHint is copied by reference.
        /// </summary>
        public StreamDetails([NotNull] StreamDetails c)
        {
            Name = c.Name;
            StreamOffset = c.StreamOffset;
            StreamLength = c.StreamLength;
            Algorithm = c.Algorithm;
            SourceHint = c.SourceHint;
            Extra = c.Extra;
            IsNew = c.IsNew;

            if (c.Hash != null)
            {
                Hash = (byte[])c.Hash.Clone();
            }
        }

        public StreamInfo CreateStreamInfo(Node parent)
        {
            long? sl = null;
            if (StreamLength != -1)
                sl = StreamLength;

            // A length of -1 becomes null, and the data flag is true only for a non-negative
            // offset.
            return new StreamInfo(parent, Name, Algorithm, sl, Hash, SourceHint, Extra, StreamOffset >= 0);
        }
    }
}
