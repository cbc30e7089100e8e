/*
 * Builds an HTML body: an outer div holding a link line, then paragraphCount heading-and-paragraph
 * pairs with headings numbered from 0, then the closing div. With paragraphCount 2 the body has
 * Heading 0 and Heading 1. A count of zero or less yields only the wrapper and the link.
 */
using System.Text;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestUtils
    {
        public static string CreateHtmlBody(int paragraphCount)
        {
            var messageBuilder = new StringBuilder();

            messageBuilder.Append("<div>");
            messageBuilder.Append("<div><a href='https://www.bbc.co.uk'>Welcome to the BBC</a></div>");
            for (var i = 0; i < paragraphCount; i++)
            {
                // The heading carries the loop index, so each section can be told apart in a
                // rendered body, while every paragraph text is identical.
                messageBuilder.Append($"<h1>Heading {i}</h1>");
                messageBuilder.Append(
                    "<p>Spicy jalapeno bacon ipsum dolor amet sunt pancetta duis tail ham porchetta ball tip aliqua reprehenderit aute. Buffalo pig strip steak, frankfurter excepteur mollit officia laborum cupidatat minim drumstick eiusmod. Commodo picanha shank, dolor quis swine porchetta tenderloin biltong ham pork belly nulla landjaeger chuck. Tongue adipisicing cow, ut ex ball tip tempor filet mignon jowl doner. Et filet mignon cow, hamburger venison ball tip ad ham hock nulla. Kielbasa sunt incididunt, tempor eiusmod cillum corned beef sint pork loin ex swine pork belly meatloaf ea pariatur. Ut biltong kevin, prosciutto in ground round shankle ad.</p>");
            }

            messageBuilder.Append("</div>");
            return messageBuilder.ToString();
        }
    }
}
