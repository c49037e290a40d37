/*
 * Renders small preview images for styles. Each method builds a throwaway MindFusion Diagram, sets
 * up one link or node with the requested style, and exports a fixed crop of it with
 * Diagram.CreateImage. The using blocks dispose each diagram after the image has been created, and
 * the caller owns the returned Image. Backgrounds and shadows are transparent except where a brush
 * or colour is the thing being shown. The string overloads convert their argument and then
 * delegate to the Shape or Color overload.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using MindFusion.Diagramming;
using MindFusion.Drawing;
using ProcessMapEditor.Data;
using ProcessMapEditor.Data.Util;
using ProcessMapEditor.Data.V3;
using Meridium.Drawing;
using Brush = MindFusion.Drawing.Brush;
using SolidBrush = MindFusion.Drawing.SolidBrush;

namespace ProcessMap.Client
{
    /// <summary>
    /// Utility Class for Link images
    /// </summary>
    public static class IconUtil
    {
        /// <summary>
        /// Get image for link
        /// </summary>
        /// <param name="linkHead"></param>
        /// <param name="linkBase"></param>
        /// <param name="thumbNail"></param>
        /// <returns></returns>
        public static Image GetLinkImage(Shape linkHead, Shape linkBase, bool thumbNail)
        {
            using (Diagram d = new Diagram())
            {
                d.BackBrush = new SolidBrush(Color.Transparent);
                // Head and base shapes are set on the diagram before the link is created, so the
                // new link picks them up.
                d.LinkHeadShape = linkHead;
                d.LinkBaseShape = linkBase;

                if (!thumbNail)
                {
                    // Horizontal link drawn right to left, so the head shape sits at the left end
                    // near x=2.
                    PointF basePoint = new PointF(20.0f, 6.0f);
                    PointF headPoint = new PointF(2.0f, 6.0f);
                    DiagramLink link = d.Factory.CreateDiagramLink(basePoint, headPoint);

                    // A transparent shadow keeps the shadow out of the exported image.
                    link.ShadowBrush = new SolidBrush(Color.Transparent);

                    // This crop spans x 1 to 21 and y 1 to 12, which covers the whole link from
                    // its head at x=2 to its base at x=20.
                    RectangleF croppedRect = new RectangleF(1.0f, 1.0f, 20.0f, 11.0f);

                    return d.CreateImage(croppedRect, 70);
                }
                else
                {
                    // Diagonal link from the lower right to the upper left, so the head sits at
                    // the top-left corner.
                    PointF basePoint = new PointF(25.0f, 25.0f);
                    PointF headPoint = new PointF(2.0f, 2.0f);
                    DiagramLink link = d.Factory.CreateDiagramLink(basePoint, headPoint);

                    link.ShadowBrush = new SolidBrush(Color.Transparent);

                    // This crop covers only 1 to 11 on both axes, so the thumbnail shows the head
                    // end and cuts off the rest of the diagonal, including the base at (25,25).
                    RectangleF croppedRect = new RectangleF(1.0f, 1.0f, 10.0f, 10.0f);

                    return d.CreateImage(croppedRect, 70);
                }
            }
        }

        /// <summary>
        /// Get image for template
        /// </summary>
        /// <param name="template"></param>
        /// <param name="thumbNail"></param>
        /// <returns></returns>
        public static Image GetTemplateImage(ProcessMapItemTemplate template, bool thumbNail)
        {
            using (Diagram d = new Diagram())
            {
                d.BackBrush = new SolidBrush(Color.Transparent);
                if (!thumbNail)
                {
                    // Full size is a 48-unit node inside a 50-unit crop, which leaves a 1-unit
                    // margin on the right and bottom.
                    ShapeNode node = d.Factory.CreateShapeNode(1.0f, 1.0f, 48f, 48f);
                    RectangleF croppedRect = new RectangleF(1.0f, 1.0f, 50.0f, 50.0f);
                    // The placeholder shape is assigned before ApplyTemplate, so anything the
                    // template sets on the node wins over it.
                    node.Shape = template.ShapePlaceholder.Shape;
                    template.ApplyTemplate(node);

                    return d.CreateImage(croppedRect, 35);
                }
                else
                {
                    // The thumbnail uses the same layout at 20 units in a 22-unit crop.
                    ShapeNode node = d.Factory.CreateShapeNode(1.0f, 1.0f, 20f, 20f);
                    RectangleF croppedRect = new RectangleF(1.0f, 1.0f, 22.0f, 22.0f);
                    node.Shape = template.ShapePlaceholder.Shape;
                    template.ApplyTemplate(node);

                    return d.CreateImage(croppedRect, 35);
                }
            }
        }

        /// <summary>
        /// Get image for a drawline dashstyle/compound pattern.
        /// </summary>
        /// <param name="dashStyle">The dash style or null</param>
        /// <param name="compound">The compound or null</param>
        /// <returns></returns>
        public static Image GetLineStyleImage(DashStyle? dashStyle, float[] compound)
        {
            using (Diagram d = new Diagram())
            {
                d.BackBrush = new SolidBrush(Color.Transparent);

                // No arrow heads and a transparent shadow, so only the line itself is drawn.
                d.LinkHeadShape = ArrowHeads.None;
                d.LinkBaseShape = ArrowHeads.None;
                d.ShadowBrush = new SolidBrush(Color.Transparent);

                PointF basePoint = new PointF(15.0f, 3.0f);
                PointF headPoint = new PointF(2.0f, 3.0f);
                DiagramLink link = d.Factory.CreateDiagramLink(basePoint, headPoint);

                link.ShadowBrush = new SolidBrush(Color.Transparent);
                link.Pen.Color = Color.Black;

                // When both arguments are null, the link keeps its default pen apart from the
                // black colour.
                if (dashStyle.HasValue)
                {
                    link.Pen.DashStyle = dashStyle.Value;
                    link.Pen.Width = 0.8f;
                }

                // Compound runs after the dash style, so when both are given the 2.5 width
                // replaces 0.8; a dash-only request keeps 0.8.
                if (compound != null)
                {
                    link.Pen.CompoundArray = compound;
                    // A compound array divides the pen width into bands, so the wider pen keeps
                    // the separate strokes visible.
                    link.Pen.Width = 2.5f;
                }

                // The crop is 15 by 5 around a line at y=3 running from x=2 to x=15.
                RectangleF croppedRect = new RectangleF(1.0f, 1.0f, 15f, 5f);

                return d.CreateImage(croppedRect, 110);
            }
        }

        /// <summary>
        /// Get image for brush using data point gradient template.
        /// </summary>
        /// <param name="brush">The brush.</param>
        /// <returns></returns>
        public static Image GetGradientBrushImage(Brush brush)
        {
            using (Diagram d = new Diagram())
            {
                // The brush fills both the background and the node, so the whole crop shows the
                // brush.
                d.BackBrush = brush;
                ShapeNode node = d.Factory.CreateShapeNode(1.0f, 1.0f, 20f, 20f);
                // The crop starts 1 unit inside the node's top-left corner at (1,1) and ends at
                // its far edges, 21 on both axes.
                RectangleF croppedRect = new RectangleF(2.0f, 2.0f, 19f, 19f);
                // The node's outline comes from the default template's placeholder shape, so the
                // preview is shaped like a default map item.
                node.Shape = ProcessMapEditor.Data.V3.Templates.DefaultTemplate.ShapePlaceholder.Shape;
                node.Brush = brush;
                return d.CreateImage(croppedRect, 50);
            }
        }

        /// <summary>
        /// Get image for arrow head.
        /// </summary>
        /// <param name="name">Arrow head name.</param>
        /// <returns></returns>
        public static Image GetArrowHeadImage(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // Every space is removed before the lookup, so "Bow Arrow" is looked up as "BowArrow".
            name = name.Replace(" ", String.Empty);

            return GetArrowHeadImage(MindFusionHelper.GetArrorHeadFromName(name));
        }

        /// <summary>
        /// Get image for arrow head.
        /// </summary>
        /// <param name="arrowHead">The arrow head shape.</param>
        /// <returns></returns>
        public static Image GetArrowHeadImage(Shape arrowHead)
        {
            using (Diagram d = new Diagram())
            {
                d.BackBrush = new SolidBrush(Color.Transparent);
                d.ShadowBrush = new SolidBrush(Color.Transparent);

                // Only the head shape is shown; the base end has no shape.
                d.LinkHeadShape = arrowHead;
                d.LinkBaseShape = ArrowHeads.None;

                // The link runs right to left at y=5, putting the head near x=2 inside the 13-by-8
                // crop.
                PointF basePoint = new PointF(15.0f, 5.0f);
                PointF headPoint = new PointF(2.0f, 5.0f);
                DiagramLink link = d.Factory.CreateDiagramLink(basePoint, headPoint);

                link.ShadowBrush = new SolidBrush(Color.Transparent);
                link.Pen.Color = Color.Black;
                link.Pen.Width = 0.8f;

                RectangleF croppedRect = new RectangleF(1.0f, 1.0f, 13f, 8f);

                return d.CreateImage(croppedRect, 50);
            }
        }

        /// <summary>
        /// Get color image.
        /// </summary>
        /// <param name="color">The color</param>
        /// <returns></returns>
        public static Image GetColorImage(string color)
        {
            // The string is parsed by ImageUtil.ParseColor and then rendered as a plain swatch.
            return GetColorImage(ImageUtil.ParseColor(color));
        }

        /// <summary>
        /// Get color image.
        /// </summary>
        /// <param name="color">The color</param>
        /// <returns></returns>
        public static Image GetColorImage(Color color)
        {
            using (Diagram d = new Diagram())
            {
                // The diagram is empty, so the image is only the background colour, cropped to the
                // same 13-by-8 area as the arrow-head image.
                d.BackBrush = new SolidBrush(color);
                RectangleF croppedRect = new RectangleF(1.0f, 1.0f, 13f, 8f);

                return d.CreateImage(croppedRect, 50);
            }
        }
    }
}
