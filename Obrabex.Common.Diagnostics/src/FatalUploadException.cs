using System;

#if NETSTANDARD2_0 || NETCOREAPP3_1
using Serializable = System.SerializableAttribute;
#endif

namespace Obrabex.Common.Diagnostics
{
    [Serializable]
    public class FatalUploadException : Exception
    {
        public FatalUploadException(String message, Exception inner) : base(message, inner)
        {
        }
    }
}
