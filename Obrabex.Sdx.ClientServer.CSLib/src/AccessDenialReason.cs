using System;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// AccessDenialReason enumeration.
    /// </summary>
    [Serializable]
    public enum AccessDenialReason
    {
        /// <summary>Unspecified.</summary>
        Unspecified = 0x00,

        /// <summary>Media cannot be modified.</summary>
        MediaCannotBeModified = 0x01,

        /// <summary>The recipient is not allowed due to ruleset.</summary>
        RecipientNotAllowed = 0x02,

        /// <summary>Server policy block.</summary>
        PolicyBlock = 0x03,

        /// <summary>Inappropriate media state.</summary>
        InappropriateMediaState = 0x04,

        /// <summary>Insufficient user privileges to take action.</summary>
        InsufficientPrivileges = 0x05,

        /// <summary>Item access has expired.</summary>
        Expired = 0x06,

        /// <summary>Item access is not yet valid.</summary>
        NotYetValid = 0x07,

        /// <summary>Authentication is required before being able to make a decision.</summary>
        AuthenticationRequired = 0x08,

        /// <summary>Author account problems.</summary>
        AuthorAccountProblems = 0x09,

        /// <summary>A policy note must be accepted before proceeding further.</summary>
        PolicyNoteMustBeAccepted = 0x0A,

        /// <summary>Federation to decrypter organisation has problems.</summary>
        FederationProblems = 0x0B,

        /// <summary>Decrypter has incompatible software.</summary>
        IncompatibleSoftware = 0x0C,

        /// <summary>Answered question incorrectly.</summary>
        PolicyNoteInvalidAnswer = 0x0D,
    }
}
