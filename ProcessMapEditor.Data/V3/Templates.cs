using MindFusion.Diagramming;
using MindFusion.Drawing;
using Color = System.Drawing.Color;

namespace ProcessMapEditor.Data.V3
{
    /// <summary>
    /// The item templates of a map.
    /// </summary>
    public static class Templates
    {
        public static readonly ProcessMapItemTemplate DefaultTemplate =
            new ProcessMapItemTemplate("Default", Shapes.RoundRect, new LinearGradientBrush(Color.White, Color.FromArgb(187, 202, 255), 90f));
    }
}
