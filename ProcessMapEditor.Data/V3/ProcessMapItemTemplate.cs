using MindFusion.Diagramming;
using MindFusion.Drawing;

namespace ProcessMapEditor.Data.V3
{
    /// <summary>
    /// The look of a kind of map item. ShapePlaceholder is a sample node that carries it; applying
    /// the template gives a node the same shape, fill, outline and text colour.
    /// </summary>
    public class ProcessMapItemTemplate
    {
        private static readonly Diagram PlaceholderDiagram = new Diagram();

        public ProcessMapItemTemplate(string name, Shape shape, Brush brush)
        {
            Name = name;
            ShapePlaceholder = PlaceholderDiagram.Factory.CreateShapeNode(0, 0, 20, 20);
            ShapePlaceholder.Shape = shape;
            ShapePlaceholder.Brush = brush;
        }

        public string Name { get; private set; }

        public ShapeNode ShapePlaceholder { get; private set; }

        public void ApplyTemplate(ShapeNode node)
        {
            node.Shape = ShapePlaceholder.Shape;
            node.Brush = ShapePlaceholder.Brush;
            node.Pen = ShapePlaceholder.Pen;
            node.TextColor = ShapePlaceholder.TextColor;
        }
    }
}
