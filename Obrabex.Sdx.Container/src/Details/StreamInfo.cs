/*
 * Gives callers a snapshot of one stream of a node, built by StreamDetails.CreateStreamInfo. Reads
 * return the values captured at creation. The Name, Extra and Hash setters first pass the change
 * to the owning Node, which checks that it is writable and finds the stream by name, and only then
 * update the snapshot. Open goes back through Node.OpenStream, so data access always uses the
 * node's current stream map.
 */
using System.IO;

namespace Obrabex.Sdx.Container.Details
{
    /// <summary>
    /// Class provides access to infomration about file.
    /// </summary>
    /// <seealso cref="Container.OpenStream"/>
    /// <seealso cref="Container.AddStream"/>
    internal class StreamInfo : IStreamInfo
    {
        /// <summary>
        /// The owning node; every write and open is routed through it.
        /// </summary>
        private readonly Node _parent;
        private string _name;
        private readonly AlgorithmId _algorithmId;
        private byte[] _hash;
        /// <summary>
        /// Null when the stream has no stored length (StreamLength -1).
        /// </summary>
        private readonly long? _lengthInStorage;
        private uint _extra;
        private object _sourceHint;
        /// <summary>
        /// Taken from StreamOffset &gt;= 0. It is therefore false for a new stream not yet written,
        /// even though Open returns data from that stream's source.
        /// </summary>
        private bool _hasData;

        /// <summary>
        /// Used internally to create the stream info.
        /// </summary>
        internal StreamInfo(Node parent, string name, AlgorithmId aid, long? length, byte[] hash, object sourceHint, uint extra, bool hasData)
        {
            _parent = parent;
            _name = name;
            _algorithmId = aid;
            _lengthInStorage = length;
            _hash = hash;
            _extra = extra;
            _hasData = hasData;
            _sourceHint = sourceHint;
        }

        /// <summary>
        /// Gets the node file information object.
        /// </summary>
        public INode Node
        {
            get
            {
                return _parent;
            }
        }

        /// <summary>
        /// Gets or sets the name of the stream.
        /// </summary>
        /// <value>The name of the stream.</value>
        /// <remarks>
        /// If new name already exists this operation will fail.
        /// </remarks>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // The node renames its entry first. If that throws (read-only node, unknown name
                // or name taken), this snapshot keeps its old name.
                _parent.SetStreamNewName(_name, value);
                _name = value;
            }
        }

        /// <summary>
        /// Gets or sets the extra data associated with stream.
        /// </summary>
        /// <value>The extra.</value>
        public uint Extra
        {
            get
            {
                return _extra;
            }
            set
            {
                // Written through to the node before the local copy, so a failure leaves both
                // values unchanged.
                _parent.SetStreamExtra(_name, value);
                _extra = value;
            }
        }

        /// <summary>
        /// The algorithm used to process the stream.
        /// </summary>
        public AlgorithmId AlgorithmId
        {
            get
            {
                return _algorithmId;
            }
        }

        /// <summary>
        /// Gets the length of the storage for stream.
        /// </summary>
        public long? LengthInStorage
        {
            get
            {
                return _lengthInStorage;
            }
        }

        /// <summary>
        /// Returns true if stream is not empty and the data is available using <see cref="Open"/>
        /// </summary>
        public bool IsDataAvailable
        {
            get
            {
                return _hasData;
            }
        }

        /// <summary>
        /// Gets or sets the hash of the stream.
        /// </summary>
        public byte[] Hash
        {
            get
            {
                return _hash;
            }
            set
            {
                // The node and this snapshot each keep their own clone of the array.
                _parent.SetStreamHash(_name, value);

                if (value == null)
                {
                    _hash = null;
                }
                else
                {
                    _hash = (byte[])value.Clone();
                }
            }
        }

        public object SourceHint
        {
            get
            {
                return _sourceHint;
            }
        }

        /// <summary>
        /// Creates a file stream for reading.
        /// </summary>
        /// <param name="containerStream">Parent container stream.</param>
        /// <param name="leaveOpen">True to leave parent stream open when stream returned by this method is closed.</param>
        /// <returns>File stream.</returns>
        public Stream Open(Stream containerStream, bool leaveOpen)
        {
            // Uses the current Name, so a rename made through this object is followed. After a
            // rename made through another object, this lookup throws FileNotFoundException unless
            // the old and new names share a key.
            return _parent.OpenStream(containerStream, leaveOpen, Name);
        }
    }
}
