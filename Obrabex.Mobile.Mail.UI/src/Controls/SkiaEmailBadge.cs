/*
 * Draws a circular contact badge on a SkiaSharp canvas that fills a borderless Frame. When Image
 * holds base64 data, the decoded picture is clipped to a circle over the background colour;
 * otherwise Text is drawn in white, scaled to the width, on a FillColor circle. Every bindable
 * property shares one change handler that only invalidates the canvas, so each paint pass re-reads
 * all properties in render and keeps no drawing state between passes.
 */
using System;
using System.IO;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class SkiaEmailBadge : Frame
    {
        public static BindableProperty FillColorProperty =
            BindableProperty.Create(
                nameof(FillColor),
                typeof(Color),
                typeof(SkiaEmailBadge),
                Color.Blue,
                BindingMode.OneWay,
                propertyChanged: redraw);

        public Color FillColor
        {
            get => (Color)GetValue(FillColorProperty);
            set => SetValue(FillColorProperty, value);
        }

        public static BindableProperty TextProperty =
            BindableProperty.Create(
                nameof(Text),
                typeof(string),
                typeof(SkiaEmailBadge),
                string.Empty,
                BindingMode.OneWay,
                propertyChanged: redraw);

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static BindableProperty FontSizeProperty =
            BindableProperty.Create(
                nameof(FontSize),
                typeof(int),
                typeof(SkiaEmailBadge),
                40,
                BindingMode.OneWay,
                propertyChanged: redraw);

        public int FontSize
        {
            get => (int)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public static BindableProperty ImageProperty =
            BindableProperty.Create(
                nameof(Image),
                typeof(string),
                typeof(EmailContentInfoPanel),
                string.Empty,
                BindingMode.OneWay,
                propertyChanged: redraw);

        public string Image
        {
            get => (string)GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }

        private SKCanvasView _canvas;
        public SkiaEmailBadge()
        {
            Padding = new Thickness(0);
            HasShadow = false;
            BackgroundColor = Color.Transparent;

            // add canvas
            _canvas = new SKCanvasView();
            _canvas.PaintSurface += render;
            Content = _canvas;
            BackgroundColor = Color.White;
        }

        /// <summary>
        /// This is the change callback for all four properties. It only schedules a repaint; the
        /// drawing happens in render.
        /// </summary>
        private static void redraw(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as SkiaEmailBadge)?._canvas.InvalidateSurface();
        }

        /// <summary>
        /// The radius is centerX, half the pixel width, so the circle spans the full width; on a
        /// non-square surface it is cut off or leaves bands above and below.
        /// </summary>
        private void render(object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            var canvas = args.Surface.Canvas;
            int canvasWidth = info.Width;
            int canvasHeight = info.Height;
            float centerX = canvasWidth / 2.0f;
            float centerY = canvasHeight / 2.0f;

            // Image that is not valid base64 or not a picture leaves resourceBitmap null, so the
            // text badge is drawn instead.
            SKBitmap resourceBitmap = null;
            if (!string.IsNullOrEmpty(Image))
            {
                try
                {
                    // Decode bitmap
                    using (var stream = new MemoryStream(Convert.FromBase64String(Image)))
                        resourceBitmap = SKBitmap.Decode(stream);
                }
                catch (FormatException)
                {
                }
            }
            if (resourceBitmap != null)
            {

                SKPaint paint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true,
                    FilterQuality = SKFilterQuality.High
                };
                // The Src blend with a transparent colour replaces every pixel rather than
                // painting over the previous frame, which leaves the surface fully transparent.
                paint.BlendMode = SKBlendMode.Src;
                paint.Color = new SKColor(255, 255, 255, 0);

                // Erase background.
                canvas.DrawRect(0, 0, canvasWidth, canvasHeight, paint);

                paint.Color = new SKColor(255, 255, 255);
                // This opaque circle acts as a mask: under SrcIn the bitmap only appears where
                // destination alpha is non-zero.
                canvas.DrawCircle(centerX, centerY, centerX, paint);

                // Draw bitmap only inside the circle
                paint.BlendMode = SKBlendMode.SrcIn;
                // The whole bitmap is stretched over the whole canvas, so its aspect ratio changes
                // unless its shape matches the surface.
                canvas.DrawBitmap(resourceBitmap,
                                  new SKRect(0, 0, resourceBitmap.Width, resourceBitmap.Height),
                                  new SKRect(0, 0, canvasWidth, canvasHeight),
                                  paint);
                // DstOver paints behind existing pixels, so the background fills only the
                // transparent corners outside the circle.
                paint.BlendMode = SKBlendMode.DstOver;
                paint.Color = BackgroundColor.ToSKColor();
                canvas.DrawRect(0, 0, canvasWidth, canvasHeight, paint);
                paint.Dispose();
                resourceBitmap.Dispose();
            }
            else
            {
                // Draw background
                SKPaint paint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true,
                    SubpixelText = true
                };
                paint.Color = BackgroundColor.ToSKColor();

                canvas.DrawRect(0, 0, canvasWidth, canvasHeight, paint);

                // Draw outer circle
                paint.Color = FillColor.ToSKColor();
                canvas.DrawCircle(centerX, centerY, centerX, paint);

                // A space replaces empty text because zero measured width would make getTextSize
                // divide by zero and return infinity.
                string text = string.IsNullOrEmpty(Text) ? " " : Text;

                // Draw text
                paint.Color = Color.White.ToSKColor();
                paint.Typeface = SKTypeface.FromFamilyName(Device.RuntimePlatform == "iOS" ? "ArialHebrew" : "sans-serif", SKFontStyleWeight.Thin, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
                // This scales the text so its width is 70% of the canvas. For example, with a 100
                // px canvas and text measuring 50 at size 100, the ratio is 0.5, the size becomes
                // 200 × .7 = 140, and the text width is 70 px.
                paint.TextSize = getTextSize(paint, text, canvasWidth) * .7f;
                paint.TextAlign = SKTextAlign.Center;
                // The baseline moves down by a quarter of the glyph height (ascent magnitude plus
                // descent, with Top used on iOS) so the text sits near the vertical centre.
                float textOffsetCentering = (Math.Abs(Device.RuntimePlatform == "iOS" ? paint.FontMetrics.Top : paint.FontMetrics.Ascent) + paint.FontMetrics.Descent ) / 4;
                int cy = (int) (centerY + textOffsetCentering);
                canvas.DrawText(text, centerX, cy, paint);
                paint.Dispose();
            }
        }

        /// <summary>
        /// This measures at size 100 to get the width per unit of text size, then returns the size
        /// at which the text spans exactly width, assuming width grows linearly with size. It
        /// leaves paint.TextSize at 100, and the caller overwrites it.
        /// </summary>
        private float getTextSize(SKPaint paint, string text, int width)
        {
            paint.TextSize = 100;
            var measured = paint.MeasureText(text) / paint.TextSize;
            return width / measured;
        }
    }
}
