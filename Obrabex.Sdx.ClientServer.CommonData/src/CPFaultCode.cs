/*
 * Represents fault kinds as string-backed objects, with four predefined static instances used like
 * enum members. Equality, hashing and ToString all go through Code, so any instance built with the
 * same text equals the matching static value.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    /// <summary>
    /// Identifies the type of fault that occurred on the client portal.
    /// </summary>
    [Serializable]
    public class CPFaultCode
    {
        // Static "enum" values
        public static readonly CPFaultCode Authentication = new CPFaultCode("Authentication");       // Authentication failure
        public static readonly CPFaultCode AccessDenied = new CPFaultCode("AccessDenied");          // Authorisation or Rendering error
        /// <summary>
        /// The code string is "ParameterError", not the field name, so ToString and comparisons use
        /// that text.
        /// </summary>
        public static readonly CPFaultCode InvalidParameter = new CPFaultCode("ParameterError");    // Invalid Parameter in REST
        public static readonly CPFaultCode InternalError = new CPFaultCode("InternalError");        // Insufficient Resources on Server

        public string Code { get; private set; }

        public static bool operator ==(CPFaultCode block1, CPFaultCode block2)
        {
            // Despite the names, each flag only tests for null; casting to object keeps the check
            // from recursing into this operator.
            bool is1NullButNot2 = (block1 as object) == null;
            bool is2NullButNot1 = (block2 as object) == null;

            if (is1NullButNot2 && is2NullButNot1)
                return true;

            // If exactly one side is null the result is false; otherwise Equals decides by
            // comparing codes.
            return !(is1NullButNot2 || is2NullButNot1) && block1.Equals(block2);
        }

        public static bool operator !=(CPFaultCode block1, CPFaultCode block2)
        {
            return !(block1 == block2);
        }

        public override bool Equals(object obj)
        {
            var faultToTest = obj as CPFaultCode;
            if (faultToTest == null)
                return false;

            return Code == faultToTest.Code;
        }

        public override int GetHashCode()
        {
            // Hashing Code gives equal instances equal hashes, matching Equals.
            return Code.GetHashCode();
        }

        public CPFaultCode(string code)
        {
            Code = code;
        }

        public override string ToString()
        {
            return Code;
        }
    }
}
