// Stand-in for the MindFusion diagramming library (not available here): a small working replacement drawing with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using Brush = MindFusion.Drawing.Brush;
using Pen = MindFusion.Drawing.Pen;
using SolidBrush = MindFusion.Drawing.SolidBrush;
using GdiBrush = System.Drawing.Brush;
using GdiPen = System.Drawing.Pen;

namespace MindFusion.Diagramming
{
    /// <summary>Base of nodes and links; document units are millimetres.</summary>
    public abstract class DiagramItem
    {
        public Brush Brush { get; set; }
        public Pen Pen { get; set; } = new Pen();
        public Brush ShadowBrush { get; set; }
        public string Text { get; set; }
        public object Tag { get; set; }
        public string HyperLink { get; set; }
        public string ToolTip { get; set; }

        internal abstract RectangleF GetBounds();

        /// <summary>Draws the item; map turns document points into pixels, scale is pixels per millimetre.</summary>
        internal virtual void Draw(Graphics g, Func<PointF, PointF> map, float scale)
        {
        }
    }

    public class DiagramNode : DiagramItem
    {
        public RectangleF Bounds { get; set; }

        internal override RectangleF GetBounds() => Bounds;
    }

    /// <summary>A node drawn as its shape, with its text centred inside.</summary>
    public class ShapeNode : DiagramNode
    {
        public ShapeNode()
        {
            Brush = new SolidBrush(Color.White);
        }

        public Shape Shape { get; set; } = Shapes.Rectangle;
        public Color TextColor { get; set; } = Color.Black;

        internal override void Draw(Graphics g, Func<PointF, PointF> map, float scale)
        {
            PointF a = map(Bounds.Location), b = map(new PointF(Bounds.Right, Bounds.Bottom));
            RectangleF rect = RectangleF.FromLTRB(a.X, a.Y, b.X, b.Y);
            Shape shape = Shape ?? Shapes.Rectangle;
            if (ShadowBrush != null)
            {
                var offset = new RectangleF(rect.X + scale, rect.Y + scale, rect.Width, rect.Height);
                using (GraphicsPath shadow = shape.CreatePath(offset))
                using (GdiBrush brush = ShadowBrush.CreateGdiBrush(offset))
                {
                    g.FillPath(brush, shadow);
                }
            }
            using (GraphicsPath path = shape.CreatePath(rect))
            {
                if (Brush != null && shape.Closed)
                {
                    using (GdiBrush brush = Brush.CreateGdiBrush(rect))
                    {
                        g.FillPath(brush, path);
                    }
                }
                if (Pen != null)
                {
                    using (GdiPen pen = Pen.CreateGdiPen(scale))
                    {
                        g.DrawPath(pen, path);
                    }
                }
            }
            if (!string.IsNullOrEmpty(Text))
            {
                using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(1f, 3.5f * scale), GraphicsUnit.Pixel))
                using (var brush = new System.Drawing.SolidBrush(TextColor))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString(Text, font, brush, RectangleF.Inflate(rect, -rect.Width / 10f, -rect.Height / 10f), format);
                }
            }
        }
    }

    /// <summary>A straight line from StartPoint to EndPoint, with shapes at its ends pointing outwards.</summary>
    public class DiagramLink : DiagramItem
    {
        public DiagramNode Origin { get; set; }
        public DiagramNode Destination { get; set; }
        public PointF StartPoint { get; set; }
        public PointF EndPoint { get; set; }
        public Shape HeadShape { get; set; }
        public Shape BaseShape { get; set; }
        public float HeadShapeSize { get; set; } = 5f;

        internal override RectangleF GetBounds() => RectangleF.FromLTRB(Math.Min(StartPoint.X, EndPoint.X),
            Math.Min(StartPoint.Y, EndPoint.Y), Math.Max(StartPoint.X, EndPoint.X), Math.Max(StartPoint.Y, EndPoint.Y));

        internal override void Draw(Graphics g, Func<PointF, PointF> map, float scale)
        {
            PointF s = map(StartPoint), e = map(EndPoint);
            Pen pen = Pen ?? new Pen();
            float[] stripes = pen.CompoundArray != null && pen.CompoundArray.Length >= 2 ? pen.CompoundArray : new[] { 0f, 1f };
            float length = (float)Math.Sqrt((e.X - s.X) * (e.X - s.X) + (e.Y - s.Y) * (e.Y - s.Y));
            float nx = length > 0f ? (s.Y - e.Y) / length : 0f, ny = length > 0f ? (e.X - s.X) / length : 0f;
            for (int i = 0; i + 1 < stripes.Length; i += 2)
            {
                // Each stripe of a compound pen is drawn as its own line, offset across the link.
                float d = ((stripes[i] + stripes[i + 1]) / 2f - 0.5f) * pen.Width * scale;
                using (GdiPen gdiPen = pen.CreateGdiPen(scale, pen.Width * (stripes[i + 1] - stripes[i])))
                {
                    g.DrawLine(gdiPen, s.X + nx * d, s.Y + ny * d, e.X + nx * d, e.Y + ny * d);
                }
            }
            DrawEnd(g, HeadShape, s, e, scale, pen);
            DrawEnd(g, BaseShape, e, s, scale, pen);
        }

        private void DrawEnd(Graphics g, Shape shape, PointF from, PointF tip, float scale, Pen pen)
        {
            if (shape == null || shape == ArrowHeads.None || from == tip)
            {
                return;
            }
            float size = HeadShapeSize * scale;
            using (GraphicsPath path = shape.CreatePath(new RectangleF(-size, -size / 2f, size, size)))
            using (var matrix = new Matrix())
            {
                matrix.Translate(tip.X, tip.Y);
                matrix.Rotate((float)(Math.Atan2(tip.Y - from.Y, tip.X - from.X) * 180.0 / Math.PI));
                path.Transform(matrix);
                if (shape.Closed)
                {
                    using (GdiBrush brush = Brush != null
                        ? Brush.CreateGdiBrush(path.GetBounds()) : new System.Drawing.SolidBrush(pen.Color))
                    {
                        g.FillPath(brush, path);
                    }
                }
                using (GdiPen outline = pen.CreateGdiPen(scale, Math.Min(pen.Width, 0.5f)))
                {
                    outline.DashStyle = DashStyle.Solid;
                    g.DrawPath(outline, path);
                }
            }
        }
    }

    /// <summary>Nodes and links that render to an image; 100% zoom is 96 pixels per inch.</summary>
    public class Diagram : IDisposable
    {
        public Diagram()
        {
            Factory = new Factory(this);
        }

        public Brush BackBrush { get; set; } = new SolidBrush(Color.White);
        public Brush ShadowBrush { get; set; }
        public Shape LinkHeadShape { get; set; } = ArrowHeads.Triangle;
        public Shape LinkBaseShape { get; set; } = ArrowHeads.None;
        public Factory Factory { get; }
        public IList<DiagramNode> Nodes { get; } = new List<DiagramNode>();
        public IList<DiagramLink> Links { get; } = new List<DiagramLink>();

        public void Dispose()
        {
            Nodes.Clear();
            Links.Clear();
        }

        /// <summary>The bounding rectangle of all items, grown by a 5 mm margin.</summary>
        public RectangleF GetContentBounds()
        {
            RectangleF? bounds = null;
            foreach (DiagramItem item in Items())
            {
                bounds = bounds.HasValue ? RectangleF.Union(bounds.Value, item.GetBounds()) : item.GetBounds();
            }
            RectangleF result = bounds ?? RectangleF.Empty;
            result.Inflate(5f, 5f);
            return result;
        }

        public Image CreateImage() => CreateImage(GetContentBounds(), 100f);

        public Image CreateImage(RectangleF clip, float zoom)
        {
            float scale = 96f / 25.4f * zoom / 100f;
            var bitmap = new Bitmap(Math.Max(1, (int)Math.Round(clip.Width * scale)),
                Math.Max(1, (int)Math.Round(clip.Height * scale)), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.Clear(Color.Transparent);
                var all = new RectangleF(0, 0, bitmap.Width, bitmap.Height);
                if (BackBrush != null)
                {
                    using (GdiBrush brush = BackBrush.CreateGdiBrush(all))
                    {
                        g.FillRectangle(brush, all);
                    }
                }
                foreach (DiagramItem item in Items())
                {
                    item.Draw(g, p => new PointF((p.X - clip.X) * scale, (p.Y - clip.Y) * scale), scale);
                }
            }
            return bitmap;
        }

        /// <summary>Maps a document rectangle to the pixels of the image that CreateImage(clip, zoom) makes.</summary>
        public static Rectangle DocToImage(RectangleF clip, float zoom, RectangleF docRect)
        {
            float scale = 96f / 25.4f * zoom / 100f;
            Func<float, int> px = v => (int)Math.Round(v * scale);
            return Rectangle.FromLTRB(px(docRect.Left - clip.X), px(docRect.Top - clip.Y),
                px(docRect.Right - clip.X), px(docRect.Bottom - clip.Y));
        }

        private IEnumerable<DiagramItem> Items() => Nodes.Concat<DiagramItem>(Links);
    }

    /// <summary>Creates items and adds them to its diagram.</summary>
    public class Factory
    {
        private readonly Diagram diagram;

        internal Factory(Diagram diagram)
        {
            this.diagram = diagram;
        }

        public ShapeNode CreateShapeNode(float x, float y, float width, float height)
        {
            var node = new ShapeNode { Bounds = new RectangleF(x, y, width, height), ShadowBrush = diagram.ShadowBrush };
            diagram.Nodes.Add(node);
            return node;
        }

        public DiagramLink CreateDiagramLink(PointF start, PointF end)
        {
            var link = new DiagramLink
            {
                StartPoint = start, EndPoint = end, HeadShape = diagram.LinkHeadShape, BaseShape = diagram.LinkBaseShape
            };
            diagram.Links.Add(link);
            return link;
        }

        /// <summary>A link between the node centres, clipped to the edges of the node rectangles.</summary>
        public DiagramLink CreateDiagramLink(DiagramNode origin, DiagramNode destination)
        {
            RectangleF from = origin.Bounds, to = destination != null ? destination.Bounds : from;
            var a = new PointF(from.X + from.Width / 2f, from.Y + from.Height / 2f);
            var b = new PointF(to.X + to.Width / 2f, to.Y + to.Height / 2f);
            DiagramLink link = CreateDiagramLink(Clip(a, b, from), Clip(b, a, to));
            link.Origin = origin;
            link.Destination = destination;
            return link;
        }

        private static PointF Clip(PointF centre, PointF target, RectangleF rect)
        {
            float dx = target.X - centre.X, dy = target.Y - centre.Y, t = 1f;
            if (dx != 0f)
            {
                t = Math.Min(t, rect.Width / 2f / Math.Abs(dx));
            }
            if (dy != 0f)
            {
                t = Math.Min(t, rect.Height / 2f / Math.Abs(dy));
            }
            return new PointF(centre.X + dx * t, centre.Y + dy * t);
        }
    }
}
