/*
 * Data contract for the contents of registered media, serialized in the cp/1 namespace with the
 * XmlSerializer format. It holds public fields only, with no logic or checks of its own, so the
 * code that fills it must keep sizes, counts and hashes consistent.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// What registered media contains: its label, sizes, file count, hashes and, where the
    /// mechanism uploads it, the plaintext file information.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaContents {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MediaLabel;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DEMId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long MediaSize;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FilesCount;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long TotalSize;
        
        /// <summary>
        /// One entry per hash, each naming its own algorithm, so one message can carry hashes made
        /// with different algorithms.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public HashInfo[] HashInfo;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public HashInfo DirectoryHash;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<long> UploadPartSize;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] FileInfo;
    }
}
