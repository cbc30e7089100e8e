// Stand-in for SkiaSharp.Extended.Svg's SKSvg: loads an SVG document into an SKPicture. It reads the view box
// (or width/height) and draws the shapes that the app's icons use: path, rect, circle, ellipse, line, polygon
// and polyline, in groups, with fill, stroke and stroke-width given as attributes.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SkiaSharp.Extended.Svg
{
    /// <summary>
    /// The transform and style attributes, opacity, gradients and text are ignored here, whereas
    /// the library's SKSvg applies them, so a shape inside a transformed group is drawn
    /// untransformed.
    /// </summary>
    public class SKSvg
    {
        public SKRect ViewBox { get; private set; }
        public SKSize CanvasSize { get; private set; }
        public SKPicture Picture { get; private set; }

        public SKPicture Load(Stream stream)
        {
            var root = XDocument.Load(stream).Root;
            var box = Numbers((string)root.Attribute("viewBox"));
            var width = Number((string)root.Attribute("width"), box.Length == 4 ? box[2] : 0);
            var height = Number((string)root.Attribute("height"), box.Length == 4 ? box[3] : 0);
            CanvasSize = new SKSize(width, height);
            ViewBox = box.Length == 4 ? SKRect.Create(box[0], box[1], box[2], box[3]) : SKRect.Create(0, 0, width, height);
            using (var recorder = new SKPictureRecorder())
            {
                var canvas = recorder.BeginRecording(ViewBox);
                Draw(canvas, root, "black", "none", 1);
                Picture = recorder.EndRecording();
            }
            return Picture;
        }

        private static void Draw(SKCanvas canvas, XElement element, string fill, string stroke, float strokeWidth)
        {
            fill = (string)element.Attribute("fill") ?? fill;
            stroke = (string)element.Attribute("stroke") ?? stroke;
            strokeWidth = Number((string)element.Attribute("stroke-width"), strokeWidth);
            var path = Shape(element);
            if (path != null)
            {
                Paint(canvas, path, fill, SKPaintStyle.Fill, 0);
                Paint(canvas, path, stroke, SKPaintStyle.Stroke, strokeWidth);
            }
            foreach (var child in element.Elements())
                Draw(canvas, child, fill, stroke, strokeWidth);
        }

        private static SKPath Shape(XElement e)
        {
            float A(string name) => Number((string)e.Attribute(name), 0);
            var path = new SKPath();
            switch (e.Name.LocalName)
            {
                case "path":
                    return SKPath.ParseSvgPathData((string)e.Attribute("d") ?? string.Empty);
                case "rect":
                    path.AddRoundRect(SKRect.Create(A("x"), A("y"), A("width"), A("height")), A("rx"), A("ry"));
                    return path;
                case "circle":
                    path.AddCircle(A("cx"), A("cy"), A("r"));
                    return path;
                case "ellipse":
                    path.AddOval(new SKRect(A("cx") - A("rx"), A("cy") - A("ry"), A("cx") + A("rx"), A("cy") + A("ry")));
                    return path;
                case "line":
                    path.MoveTo(A("x1"), A("y1"));
                    path.LineTo(A("x2"), A("y2"));
                    return path;
                case "polygon":
                case "polyline":
                    var n = Numbers((string)e.Attribute("points"));
                    path.AddPoly(Enumerable.Range(0, n.Length / 2).Select(i => new SKPoint(n[2 * i], n[2 * i + 1])).ToArray(), e.Name.LocalName == "polygon");
                    return path;
            }
            return null;
        }

        private static void Paint(SKCanvas canvas, SKPath path, string color, SKPaintStyle style, float width)
        {
            // A colour that SKColor cannot parse, such as a gradient reference or currentColor,
            // draws nothing here, where the library would paint the gradient or the inherited
            // colour.
            if (color == "none" || !SKColor.TryParse(color, out var skColor))
                return;
            using (var paint = new SKPaint { Color = skColor, Style = style, StrokeWidth = width, IsAntialias = true })
                canvas.DrawPath(path, paint);
        }

        private static float Number(string text, float fallback) =>
            float.TryParse(text?.Replace("px", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

        private static float[] Numbers(string text) =>
            (text ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Number(s, 0)).ToArray();
    }
}
