/*
 * What is known about one stored file.
 */
using System;

namespace Obrabex.Mobile.Common.Contracts
{
    public class StorageInfo
    {
        public bool Exists { get; set; }
        public long Length { get; set; }
        public DateTime? LastModified { get; set; }
        public string AbsolutePath { get; set; }
    }
}
