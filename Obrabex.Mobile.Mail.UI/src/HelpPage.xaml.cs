/*
 * Rearranges the three help buttons on phones each time the page gets a new size. In landscape the
 * first two buttons stop growing, and the third button gets back its earlier measured size. In
 * portrait they grow, and the third button takes the first button's measured size. These sizes are
 * taken once, on the first portrait pass, and kept in fields that both methods share.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HelpPage : ContentPage
	{
		private double _width;
		private double _height;
		private double _originalHeight;
		private double _originalWidth;
		private double _growthHeight;
		private double _growthWidth;

		public HelpPage()
		{
			InitializeComponent();
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			if (DeviceInfo.Idiom == DeviceIdiom.Tablet) return;

			// Acts only when the size really changes, so the same size given again leaves the
			// layout alone.
			if (this._width != width || this._height != height)
			{
				this._width = width;
				this._height = height;

				if (width > height)
				{
					FlexLayout.SetGrow(ReadButton, 0);
					FlexLayout.SetGrow(SendButton, 0);

					// Zero means no sizes are sampled yet, as when the page opens in landscape, so
					// the third button keeps its own size.
					if (_originalWidth != 0)
					{
						this.RevokeButton.HeightRequest = this._originalHeight;
						this.RevokeButton.WidthRequest = this._originalWidth;
						this.RevokeButton.Margin = new Thickness(9, 9, 0, 9);
					}

					HelpFlex.JustifyContent = FlexJustify.SpaceEvenly;
					HelpFlex.AlignItems = FlexAlignItems.Center;
				}
				else
				{
					FlexLayout.SetGrow(ReadButton, 1);
					FlexLayout.SetGrow(SendButton, 1);

					// Sizes are sampled only once, and later portrait turns reuse them.
					if (_growthWidth == 0)
						SetOddButtonScale();

					this.RevokeButton.HeightRequest = this._growthHeight;
					this.RevokeButton.WidthRequest = this._growthWidth;
					this.RevokeButton.Margin = new Thickness(0, 9, 9, 9);

					HelpFlex.JustifyContent = FlexJustify.SpaceBetween;
					HelpFlex.AlignItems = FlexAlignItems.Start;
				}
			}
		}

		/// <summary>
		/// Reads the sizes laid out at the time of the call, before the portrait sizes are applied.
		/// </summary>
		private void SetOddButtonScale()
		{
			this._originalWidth = this.RevokeButton.Width;
			this._originalHeight = this.RevokeButton.Height;
			this._growthHeight = this.ReadButton.Height;
			this._growthWidth = this.ReadButton.Width;
		}
	}
}
