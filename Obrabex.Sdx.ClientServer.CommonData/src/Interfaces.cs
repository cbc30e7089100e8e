/*
 * Contracts for reading message parts for text detection, expanding templates through a visitor,
 * and fetching credentials. UploadLocation.CompleteCredentials calls GetSdxCredential when a
 * server or proxy lacks credentials.
 */
using System;
using System.Collections.Generic;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public interface IDEMTextDetectionMessageInfo
    {
        IEnumerable<string> GetAttachmentFilenames();
        string GetSubject();
        string GetPlainText();
        string GetHtml();
    }

    public interface IExpandVisitor
    {
        string ExpandTemplate(string toExpand);
    }

    public interface IExpandableTemplate
    {
        void ExpandTemplate(IExpandVisitor visitor);
        void Validate();
        object DeepCopy();
    }

    public interface ISdxNetworkCredentials
    {
        SdxNetworkCredential GetSdxCredential(Uri uri, SdxAuthenticationType authenticationType, SdxCredentialsUsages usage);
    }
}
