/*
 * Draws an SVG stored as a manifest resource, scaled to fit and centred in a borderless,
 * transparent frame. Setting ResourceId invalidates the canvas, which then repaints through the
 * paint handler.
 */
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using System.Reflection;
using SkiaSharp.Extended.Svg;
using System;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class SVG : Frame
    {
        /// <summary>
        /// Registered under the name ResourceId and backing that property, so every change to it
        /// requests a repaint.
        /// </summary>
        public static readonly BindableProperty FilePathProperty = BindableProperty.Create(nameof(ResourceId),
            typeof(string), typeof(SVG), propertyChanged: redrawCanvas);

        private readonly SKCanvasView _canvas;

        public SVG()
        {
            _canvas = new SKCanvasView();

            Padding = new Thickness(0);
            HasShadow = false;
            BackgroundColor = Color.Transparent;
            Content = _canvas;

            _canvas.PaintSurface += onCanvasPaint;
        }

        public string ResourceId
        {
            get => (string)GetValue(FilePathProperty);
            set => SetValue(FilePathProperty, value);
        }

        private void onCanvasPaint(object sender, SKPaintSurfaceEventArgs args)
        {
            var canvas = args.Surface.Canvas;

            canvas.Clear();

            if (string.IsNullOrEmpty(ResourceId))
                return;

            try
            {
                using var stream = GetType().Assembly.GetManifestResourceStream(ResourceId);
                var svg = new SKSvg();
                
                // Load image or hangle it
                svg.Load(stream);
                var info = args.Info;
                canvas.Translate(info.Width / 2f, info.Height / 2f);
                var rect = svg.ViewBox;
                var xRatio = info.Width / rect.Width;
                var yRatio = info.Height / rect.Height;
                // The smaller ratio keeps the whole view box visible. For example, a 200x100
                // surface and a 50x50 view box give ratios 4 and 2, so a scale of 2 draws it at
                // 100x100.
                var scale = Math.Min(xRatio, yRatio);

                canvas.Scale(scale);
                // Moves the view box centre onto the origin, which the first translate placed at
                // the surface centre, so the picture ends up centred.
                canvas.Translate(-rect.MidX, -rect.MidY);
                canvas.DrawPicture(svg.Picture);
            }
            catch
            {
            }
        }

        private static void redrawCanvas(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as SVG)?._canvas.InvalidateSurface();
        }
    }
}
