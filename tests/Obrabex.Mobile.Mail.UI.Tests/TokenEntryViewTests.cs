/*
 * Drives TokenEntryView through its inner TokenEntry. OnTokenEntry builds a fresh view on the main
 * loop, bound to _recipients through MailRecipientTokenConverter. It then finds the single
 * TokenEntry inside the layout named TokenLayout before running the test body. Tests fire the
 * entry's process and delete hooks, then check the recipient collection, the leftover text and
 * HasIncompleteEntry.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.UI.Converters;
using Xamarin.Forms;
using Xunit;

namespace Obrabex.Mobile.Mail.UI.Tests
{
    public class TokenEntryViewTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty
        /// collection.
        /// </summary>
        private readonly ObservableCollection<MailRecipient> _recipients = new ObservableCollection<MailRecipient>();
        private TokenEntry _input;
        private TokenEntryView _view;

        private void OnTokenEntry(Action test)
        {
            HeadlessForms.Run(() =>
            {
                // TokensSource is the collection the view adds tokens to and removes them from.
                _view = new TokenEntryView { TokenConverter = new MailRecipientTokenConverter(), TokensSource = _recipients };
                _input = _view.FindByName<TokenLayout>("TokenLayout").Children.OfType<TokenEntry>().Single();
                test();
            });
        }

        [Fact]
        public void TypedAddress_BecomesARecipient()
        {
            OnTokenEntry(() =>
            {
                // The leading space is part of the test: the recipient that comes out has no
                // space, so input is trimmed.
                _input.Text = " jane.doe@example.com";

                // The return value tells whether the text became a token.
                Assert.True(_input.FireProcessToken(_input.Text));

                Assert.Equal(new MailRecipient("jane.doe@example.com"), Assert.Single(_recipients));
                Assert.True(string.IsNullOrEmpty(_input.Text));
                Assert.False(_view.HasIncompleteEntry);
            });
        }

        [Fact]
        public void TypedTextThatIsNoAddress_StaysInTheEntry()
        {
            OnTokenEntry(() =>
            {
                _input.Text = "jane doe";

                Assert.False(_input.FireProcessToken(_input.Text));
                // Even after Resolve, text that is not an address stays in the entry and marks the
                // entry incomplete.
                _view.Resolve();

                Assert.Empty(_recipients);
                Assert.Equal("jane doe", _input.Text);
                Assert.True(_view.HasIncompleteEntry);
            });
        }

        [Fact]
        public void DeleteKey_RemovesTheLastRecipient()
        {
            OnTokenEntry(() =>
            {
                _recipients.Add(new MailRecipient("a@example.com"));
                _recipients.Add(new MailRecipient("b@example.com"));

                // Deleting removes the most recently added recipient, b, and keeps a.
                _input.FireDeleteToken();

                Assert.Equal(new MailRecipient("a@example.com"), Assert.Single(_recipients));
            });
        }
    }
}
