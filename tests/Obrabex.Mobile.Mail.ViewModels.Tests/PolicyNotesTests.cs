/*
 * Runs PolicyNotesViewModel over an encryption service whose notes accept only letters.
 * InitializeAsync receives a PolicyNotesRequiredException marked as an invalid answer. The test
 * then checks three things: the denied message is shown, validation follows the note's predicate,
 * and accepting clears the message and goes back with the answers.
 */
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>The policy notes that a package asks for before it opens.</summary>
    public class PolicyNotesTests
    {
        private readonly TestDevice _device = new TestDevice().SignedIn();
        private readonly TestNavigation _navigation = new TestNavigation();

        [Fact]
        public async Task A_refused_answer_is_told_the_answer_must_fit_the_note_and_an_accept_clears_what_was_said()
        {
            // PassphraseEncryption supplies the notes, so validation follows its letters-only
            // rule.
            var notes = new PolicyNotesViewModel(_navigation, _device, new TestLogger(), new TestLocalizer(), new PassphraseEncryption(_device));

            // The exception carries the media id, the message and the ids of required notes. With
            // InvalidAnswer set, its message becomes DeniedMessage.
            await notes.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(new PolicyNotesRequiredException(
                "media-1", "Invalid answer given to the question", new[] { "passphrase" }, null) { InvalidAnswer = true }));

            Assert.Equal("Invalid answer given to the question", notes.DeniedMessage);
            // The space in "red fish" is not a letter, so the answer is refused; "bluebird" is all
            // letters and passes.
            notes.Answer = "red fish";
            Assert.False(notes.IsValidAnswer);
            notes.Answer = "bluebird";
            Assert.True(notes.IsValidAnswer);
            // Cancel runs before Accept. Only one back navigation is recorded in the end, and it
            // carries the accepted answer.
            notes.CancelCommand.Execute(null);
            notes.AcceptCommand.Execute(null);
            Assert.Null(notes.DeniedMessage);
            Assert.Equal(new[] { "bluebird" }, _navigation.BackNavigations.Single().Select(p => p.Value).OfType<string[]>().Single());
        }

        /// <summary>The app's test encryption service, whose question notes take one word of letters.</summary>
        private class PassphraseEncryption : TestEncryptionServices, IMailEncryptionService
        {
            public PassphraseEncryption(IDeviceServices device) : base(device)
            {
            }

            /// <summary>
            /// `new` plus the re-listed interface makes calls through IMailEncryptionService reach
            /// this method. It takes the base notes and replaces each acceptance check with
            /// all-letters; an empty answer passes, since All is true on an empty string.
            /// </summary>
            public new async Task<PolicyNoteInfo[]> GetPolicyNotes(string mediaId, string[] requiredIds)
                => (await base.GetPolicyNotes(mediaId, requiredIds)).Select(n =>
                {
                    n.IsAnswerAcceptable = a => a.All(char.IsLetter);
                    return n;
                }).ToArray();
        }
    }
}
