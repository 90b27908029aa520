// Stand-in of SharpDX.Direct2D1: Direct2D can't run here, so the render target records each thing drawn, in order.
using System;
using System.Collections.Generic;

namespace SharpDX.Direct2D1
{
    public enum BitmapInterpolationMode
    {
        Linear
    }

    public struct RoundedRectangle
    {
        public RectangleF Rect;
        public float RadiusX;
        public float RadiusY;
    }

    // What is made on a render target: counted there until disposed.
    public abstract class Resource : DisposeBase
    {
        private readonly RenderTarget renderTarget;

        protected Resource(RenderTarget renderTarget)
        {
            this.renderTarget = renderTarget;
            // The target's set lets LiveResources count brushes and bitmaps until they are
            // disposed, a count that SharpDX's RenderTarget does not expose.
            renderTarget.Live.Add(this);
        }

        protected override void Dispose(bool disposing)
        {
            renderTarget.Live.Remove(this);
        }
    }

    public abstract class Brush : Resource
    {
        protected Brush(RenderTarget renderTarget) : base(renderTarget)
        {
        }
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(RenderTarget renderTarget, Color color) : base(renderTarget)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public class Bitmap : Resource
    {
        private Bitmap(RenderTarget renderTarget, Size2 size) : base(renderTarget)
        {
            Size = size;
        }

        public Size2 Size { get; }

        /// <summary>
        /// Only the converter's size is kept and no pixels are copied, unlike Direct2D, whose
        /// bitmap holds the image.
        /// </summary>
        public static Bitmap FromWicBitmap(RenderTarget renderTarget, WIC.FormatConverter converter)
        {
            return new Bitmap(renderTarget, converter.Size);
        }
    }

    public class RenderTarget
    {
        internal readonly HashSet<Resource> Live = new HashSet<Resource>();

        public List<DrawnItem> Drawn { get; } = new List<DrawnItem>();

        // Brushes and bitmaps made on this target and not yet disposed.
        public int LiveResources { get { return Live.Count; } }

        public void DrawText(string text, DirectWrite.TextFormat textFormat, RectangleF layoutRect, Brush brush)
        {
            Drawn.Add(new DrawnItem("text", layoutRect, ColorOf(brush), textFormat.FontSize, text));
        }

        public void FillRoundedRectangle(RoundedRectangle roundedRect, Brush brush)
        {
            Drawn.Add(new DrawnItem("fill", roundedRect.Rect, ColorOf(brush), 0, null));
        }

        public void DrawRoundedRectangle(RoundedRectangle roundedRect, Brush brush, float strokeWidth)
        {
            Drawn.Add(new DrawnItem("outline", roundedRect.Rect, ColorOf(brush), strokeWidth, null));
        }

        public void DrawLine(Vector2 point0, Vector2 point1, Brush brush, float strokeWidth)
        {
            var rect = new RectangleF(point0.X, point0.Y, point1.X - point0.X, point1.Y - point0.Y);
            Drawn.Add(new DrawnItem("line", rect, ColorOf(brush), strokeWidth, null));
        }

        public void DrawBitmap(Bitmap bitmap, RectangleF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode)
        {
            if (bitmap.IsDisposed)
                throw new ObjectDisposedException(nameof(Bitmap));
            var size = bitmap.Size.Width + "x" + bitmap.Size.Height;
            Drawn.Add(new DrawnItem("bitmap", destinationRectangle, Color.White, opacity, size));
        }

        private static Color ColorOf(Brush brush)
        {
            if (brush.IsDisposed)
                throw new ObjectDisposedException(nameof(Brush));
            return ((SolidColorBrush)brush).Color;
        }
    }
}
