/*
 * Holds the content of one guide page: its position, image, header, up to three labels, button
 * text and the command that moves on.
 */
using System.Windows.Input;

namespace Obrabex.Mobile.Common.Models
{
    public class AppGuidePageModel
    {
        public AppGuidePageModel(int pagePosition, string imageSource, string headerText, string topLabel, string buttonText, ICommand nextPageCommand, string middleLabel = null, string bottomLabel = null)
        {
            PagePosition = pagePosition;
            ImageSource = imageSource;
            HeaderText = headerText;
            TopLabel = topLabel;
            MiddleLabel = middleLabel;
            BottomLabel = bottomLabel;
            ButtonText = buttonText;
            NextPageCommand = nextPageCommand;

            // IsGif is fixed here from the extension without regard to case, so "Intro.GIF" gives
            // true. A later ImageSource change leaves it as it was, and a null image source
            // throws.
            IsGif = ImageSource.ToLower().EndsWith(".gif");
        }

        public int PagePosition { get; set; }
        public string ImageSource { get; set; }
        public bool IsGif { get; }
        public string HeaderText { get; set; }
        public string TopLabel { get; set; }
        public string MiddleLabel { get; set; }
        public string BottomLabel { get; set; }
        public string ButtonText { get; set; }
        public ICommand NextPageCommand { get; set; }
    }
}
