/*
 * Checks that FindFolderRecursive searches a folder tree below the given roots. It must find a
 * root folder and a folder two levels below a root, and return null when nothing matches. The stub
 * folder gets its subfolders from its constructor, and its message and sync members throw, so the
 * search must do its work through ids and GetSubFolders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Models;
using Xunit;

namespace Obrabex.Mobile.Mail.Common.Tests
{
    public class FolderExtensionsTests
    {
        [Theory]
        [InlineData("sent", "sent")]
        [InlineData("2024", "2024")]
        [InlineData("archive", null)]
        public async Task FindsAFolderAnywhereInTheTree(string wanted, string expected)
        {
            var roots = new[]
            {
                new Folder("inbox", new Folder("projects", new Folder("2024"))),
                new Folder("sent")
            };

            var found = await roots.FindFolderRecursive(f => f.Id == wanted);

            // found?.Id is null when no folder matched, which fits the null expected for archive.
            Assert.Equal(expected, found?.Id);
        }

        private class Folder : IMailboxFolder
        {
            private readonly IMailboxFolder[] _subFolders;

            public Folder(string id, params IMailboxFolder[] subFolders)
            {
                Id = id;
                _subFolders = subFolders;
            }

            public string Id { get; }
            public string DisplayName => Id;
            public MailboxFolderType Type => MailboxFolderType.Normal;
            public int UnreadCount { get; set; }
            public int TotalCount => 0;
            /// <summary>
            /// Derived from the constructor's list; the setter ignores any assignment.
            /// </summary>
            public bool HasSubFolders { get => _subFolders.Any(); set { } }
            public bool IsExpanded { get; set; }
            public bool IsInitialized => true;
            public double DisplayOrder => 0;

            /// <summary>
            /// Returns the same array on each call, whatever ignoreCache is.
            /// </summary>
            public Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool ignoreCache = false) => Task.FromResult<IEnumerable<IMailboxFolder>>(_subFolders);
            /// <summary>
            /// These members throw, so a search that reached for messages or a sync would fail the
            /// test.
            /// </summary>
            public Task<FolderMessageResult> GetMessages(int start, int count) => throw new System.NotSupportedException();
            public Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false) => throw new System.NotSupportedException();
            public Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count) => throw new System.NotSupportedException();
            public Task Sync(bool notify = true) => throw new System.NotSupportedException();
            public Task AddMessage(IMailMessage message) => throw new System.NotSupportedException();
            public bool ContainsMessage(string messageId) => throw new System.NotSupportedException();
            public Task RemoveMessage(string messageId) => throw new System.NotSupportedException();
            public void UpdateMessage(IMailMessage message) => throw new System.NotSupportedException();
            public Task MoveMessage(string messageId, IMailboxFolder destinationFolder) => throw new System.NotSupportedException();
        }
    }
}
