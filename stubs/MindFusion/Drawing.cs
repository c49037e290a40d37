// Stand-in for the MindFusion diagramming library (not available here): a small working replacement drawing with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MindFusion.Drawing
{
    /// <summary>A fill that can make a System.Drawing brush for a given pixel rectangle.</summary>
    public abstract class Brush
    {
        internal abstract System.Drawing.Brush CreateGdiBrush(RectangleF rect);
    }

    /// <summary>A fill with one colour.</summary>
    public class SolidBrush : Brush
    {
        public SolidBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        internal override System.Drawing.Brush CreateGdiBrush(RectangleF rect)
        {
            return new System.Drawing.SolidBrush(Color);
        }
    }

    /// <summary>A fill going from one colour to another at an angle (degrees).</summary>
    public class LinearGradientBrush : Brush
    {
        private readonly Color color1;
        private readonly Color color2;
        private readonly float angle;

        public LinearGradientBrush(Color color1, Color color2, float angle)
        {
            this.color1 = color1;
            this.color2 = color2;
            this.angle = angle;
        }

        internal override System.Drawing.Brush CreateGdiBrush(RectangleF rect)
        {
            rect.Size = new SizeF(Math.Max(rect.Width, 1f), Math.Max(rect.Height, 1f));
            return new System.Drawing.Drawing2D.LinearGradientBrush(rect, color1, color2, angle) { WrapMode = WrapMode.TileFlipXY };
        }
    }

    /// <summary>An outline; Width is in document units (millimetres).</summary>
    public class Pen
    {
        public Color Color { get; set; } = Color.Black;
        public float Width { get; set; } = 0.5f;
        public DashStyle DashStyle { get; set; } = DashStyle.Solid;

        /// <summary>Parallel stripes as fractions of the width (pairs of start and end), or null.</summary>
        public float[] CompoundArray { get; set; }

        /// <summary>A plain pen (no compound stripes) for scale pixels per millimetre, of Width or the given width.</summary>
        internal System.Drawing.Pen CreateGdiPen(float scale, float? width = null)
        {
            return new System.Drawing.Pen(Color, Math.Max(1f, (width ?? Width) * scale)) { DashStyle = DashStyle };
        }
    }
}
