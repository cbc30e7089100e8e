/*
 * Represents a fault sub-code as a value object around a single string, so codes compare by their
 * text and not by reference. Equals, GetHashCode and both equality operators all lead to one
 * ordinal comparison of SubCode. This lets an instance built from received text, or produced by
 * deserialization, match one of the predefined static instances. The static fields are the
 * catalogue of known codes, and each one's text is exactly its field name.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    [Serializable]
    public class CPFaultSubCode
    {
        /// <summary>
        /// Only the constructor sets this, so an instance's value, and with it its hash, stays
        /// fixed after construction.
        /// </summary>
        public string SubCode { get; private set; }

        /// <summary>
        /// Returns false for null and for any object that is not a CPFaultSubCode. Otherwise it
        /// compares the two SubCode strings ordinally and case-sensitively, so new
        /// CPFaultSubCode("TooLong") equals TooLong but new CPFaultSubCode("toolong") does not.
        /// </summary>
        public override bool Equals(object obj)
        {
            CPFaultSubCode other = obj as CPFaultSubCode;
            // This uses the overloaded == below, which casts both sides to object before testing
            // for null, so the check does not recurse back into Equals.
            if (other == (CPFaultSubCode)null) {
                return false;
            }
            return SubCode == other.SubCode;
        }

        /// <summary>
        /// Hashes the same string that Equals compares, so equal instances always produce equal
        /// hashes.
        /// </summary>
        public override int GetHashCode() { return SubCode.GetHashCode(); }

        /// <summary>
        /// Handles null on either side before calling Equals: two nulls are equal and exactly one
        /// null is unequal. Only two non-null values reach the string comparison.
        /// </summary>
        public static bool operator ==(CPFaultSubCode block1, CPFaultSubCode block2)
        {
            // The casts to object force a reference comparison with null. Comparing the typed
            // parameters with == here would call this operator again and recurse without end.
            bool b1nu = (object)block1 == null;
            bool b2nu = (object)block2 == null;
            if (b1nu && b2nu) {
                return true;
            }
            if (b1nu || b2nu) {
                return false;
            }
            return block1.Equals(block2);
        }

        /// <summary>
        /// Defined as the negation of ==, so both operators always agree, including on null.
        /// </summary>
        public static bool operator !=(CPFaultSubCode block1, CPFaultSubCode block2) { 
            return !(block1 == block2); 
        }

        /// <summary>
        /// Accepts any string, including null. Nothing checks it against the predefined codes, so a
        /// value outside the list is allowed and compares by text like any other.
        /// </summary>
        public CPFaultSubCode(string subcode)
        {
            SubCode = subcode;
        }

        /// <summary>
        /// Returns the raw sub-code text, the same string the predefined fields were built from.
        /// </summary>
        public override string ToString()
        {
            return SubCode;
        }

        /// <summary>
        /// Static readonly fields are set once, in textual order, when the type is first used.
        /// Because equality is by text, a caller can test received == CPFaultSubCode.TokenExpired
        /// and get true for any instance holding "TokenExpired".
        /// </summary>
        public static readonly CPFaultSubCode GeneralFailure = new CPFaultSubCode("GeneralFailure");
        public static readonly CPFaultSubCode PasswordInvalid = new CPFaultSubCode("PasswordInvalid");
        public static readonly CPFaultSubCode ServerFailure = new CPFaultSubCode("ServerFailure");
        public static readonly CPFaultSubCode InvalidInput = new CPFaultSubCode("InvalidInput");
        public static readonly CPFaultSubCode AccountDisabled = new CPFaultSubCode("AccountDisabled");
        public static readonly CPFaultSubCode TooLong = new CPFaultSubCode("TooLong");
        public static readonly CPFaultSubCode InvalidSecurityLabel = new CPFaultSubCode("InvalidSecurityLabel");
        public static readonly CPFaultSubCode TooManyMessages = new CPFaultSubCode("TooManyMessages");
        public static readonly CPFaultSubCode AccountLocked = new CPFaultSubCode("AccountLocked");
        public static readonly CPFaultSubCode OldVersion = new CPFaultSubCode("OldVersion");
        public static readonly CPFaultSubCode UnknownUsernameOrPassword = new CPFaultSubCode("UnknownUsernameOrPassword");
        public static readonly CPFaultSubCode UnknownSigningCertificate = new CPFaultSubCode("UnknownSigningCertificate");
        public static readonly CPFaultSubCode SigningCertificateValidationFailed = new CPFaultSubCode("SigningCertificateValidationFailed");
        public static readonly CPFaultSubCode UserDoesNotExist = new CPFaultSubCode("UserDoesNotExist");
        public static readonly CPFaultSubCode TokenExpired = new CPFaultSubCode("TokenExpired");
        public static readonly CPFaultSubCode TokenInvalid = new CPFaultSubCode("TokenInvalid");
        public static readonly CPFaultSubCode InvalidParameter = new CPFaultSubCode("InvalidParameter");
        public static readonly CPFaultSubCode InvalidKeyId = new CPFaultSubCode("InvalidKeyId");
        public static readonly CPFaultSubCode ActivationCodeInvalid = new CPFaultSubCode("ActivationCodeInvalid");
        public static readonly CPFaultSubCode ActivationAlreadyProcessed = new CPFaultSubCode("ActivationAlreadyProcessed");
        public static readonly CPFaultSubCode PasswordNotSpecified = new CPFaultSubCode("PasswordNotSpecified");
        public static readonly CPFaultSubCode AlreadyExists = new CPFaultSubCode("AlreadyExists");
        public static readonly CPFaultSubCode RedirectSite = new CPFaultSubCode("RedirectSite");
        public static readonly CPFaultSubCode InvitationRequired = new CPFaultSubCode("InvitationRequired");
        public static readonly CPFaultSubCode SecurityQuestionProblem = new CPFaultSubCode("SecurityQuestionProblem");
        public static readonly CPFaultSubCode SecurityQuestionExpired = new CPFaultSubCode("SecurityQuestionExpired");
        public static readonly CPFaultSubCode PasswordResetNotAvailable = new CPFaultSubCode("PasswordResetNotAvailable");
        public static readonly CPFaultSubCode UserNotFound = new CPFaultSubCode("UserNotFound");
        public static readonly CPFaultSubCode ObjectNotFound = new CPFaultSubCode("ObjectNotFound");
        public static readonly CPFaultSubCode DirectoryUpdateFailed = new CPFaultSubCode("DirectoryUpdateFailed");
        public static readonly CPFaultSubCode UnknownMedia = new CPFaultSubCode("UnknownMedia");
        public static readonly CPFaultSubCode TooFast = new CPFaultSubCode("TooFast");
        public static readonly CPFaultSubCode Quarantine = new CPFaultSubCode("Quarantine");
        public static readonly CPFaultSubCode UploadDisabled = new CPFaultSubCode("UploadDisabled");
        public static readonly CPFaultSubCode CaptchaDoesNotMatch = new CPFaultSubCode("CaptchaDoesNotMatch");
        public static readonly CPFaultSubCode InvalidEnvelope = new CPFaultSubCode("InvalidEnvelope");
        public static readonly CPFaultSubCode EnvelopeMissing = new CPFaultSubCode("EnvelopeMissing");
        public static readonly CPFaultSubCode NotValidGatewayAccount = new CPFaultSubCode("NotValidGatewayAccount");
        public static readonly CPFaultSubCode AccountOutsorced = new CPFaultSubCode("AccountOutsorced");
        public static readonly CPFaultSubCode RemoteStorageAccessError = new CPFaultSubCode("RemoteStorageAccessError");
        /// <summary>
        /// NotAvailable and Unavailable carry different text and so never compare equal to each
        /// other; the same holds for UserDoesNotExist and UserNotFound.
        /// </summary>
        public static readonly CPFaultSubCode NotAvailable = new CPFaultSubCode("NotAvailable");
        public static readonly CPFaultSubCode Unavailable = new CPFaultSubCode("Unavailable");
        public static readonly CPFaultSubCode AuthorAccountProblems = new CPFaultSubCode("AuthorAccountProblems");
        public static readonly CPFaultSubCode MediaCannotBeModified = new CPFaultSubCode("MediaCannotBeModified");
        public static readonly CPFaultSubCode RecipientNotAllowed = new CPFaultSubCode("RecipientNotAllowed");
        public static readonly CPFaultSubCode PolicyBlock = new CPFaultSubCode("PolicyBlock");
        public static readonly CPFaultSubCode InappropriateMediaState = new CPFaultSubCode("InappropriateMediaState");
        public static readonly CPFaultSubCode InsufficientPrivileges = new CPFaultSubCode("InsufficientPrivileges");
        public static readonly CPFaultSubCode Expired = new CPFaultSubCode("Expired");
        public static readonly CPFaultSubCode NotYetValid = new CPFaultSubCode("NotYetValid");
        public static readonly CPFaultSubCode AuthenticationRequired = new CPFaultSubCode("AuthenticationRequired");
        public static readonly CPFaultSubCode PasswordPolicyViolation = new CPFaultSubCode("PasswordPolicyViolation");
        public static readonly CPFaultSubCode PolicyNoteMustBeAccepted = new CPFaultSubCode("PolicyNoteMustBeAccepted");
        public static readonly CPFaultSubCode PolicyNoteInvalidAnswer = new CPFaultSubCode("PolicyNoteInvalidAnswer");
        public static readonly CPFaultSubCode IncompatibleSoftware = new CPFaultSubCode("IncompatibleSoftware");
        public static readonly CPFaultSubCode FederationCertificateNotTrusted = new CPFaultSubCode("FederationCertificateNotTrusted");
        public static readonly CPFaultSubCode FederationNotAllowed = new CPFaultSubCode("FederationNotAllowed");
        public static readonly CPFaultSubCode FederationOffline = new CPFaultSubCode("FederationOffline");
        public static readonly CPFaultSubCode FederationTryAnotherTrustNetwork = new CPFaultSubCode("FederationTryAnotherTrustNetwork");
        public static readonly CPFaultSubCode IntendedRecipientsNotAllowed = new CPFaultSubCode("IntendedRecipientsNotAllowed");
        public static readonly CPFaultSubCode InsufficientPermissions = new CPFaultSubCode("InsufficientPermissions");
    }
}
