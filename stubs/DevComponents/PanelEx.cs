// Stand-in for DevComponents DotNetBar (not available here): a panel that paints the gradient
// and border that its Style names, with only the members that LoginDialog sets.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public enum eBorderType { None, SingleLine }

    public enum eColorSchemePart { None, PanelBorder, PanelText }

    /// <summary>A colour given either directly or as a part of the colour scheme.</summary>
    public class ItemStyleColor
    {
        public Color Color { get; set; }

        public eColorSchemePart ColorSchemePart { get; set; }

        internal Color Resolve(Color fallback)
        {
            switch (ColorSchemePart)
            {
                case eColorSchemePart.PanelBorder: return SystemColors.ControlDark;
                case eColorSchemePart.PanelText: return SystemColors.ControlText;
            }
            return Color.IsEmpty ? fallback : Color;
        }
    }

    public class ItemStyle
    {
        public ItemStyleColor BackColor1 { get; } = new ItemStyleColor();
        public ItemStyleColor BackColor2 { get; } = new ItemStyleColor();
        public ItemStyleColor BorderColor { get; } = new ItemStyleColor();
        public ItemStyleColor ForeColor { get; } = new ItemStyleColor();
        public eBorderType Border { get; set; }
    }

    public class PanelEx : Panel
    {
        public Color CanvasColor { get; set; }

        public ItemStyle Style { get; } = new ItemStyle();

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle r = ClientRectangle;
            if (r.Width <= 0 || r.Height <= 0) return;
            using (var brush = new LinearGradientBrush(r, Style.BackColor1.Resolve(CanvasColor), Style.BackColor2.Resolve(CanvasColor), 90f))
                e.Graphics.FillRectangle(brush, r);
            if (Style.Border == eBorderType.SingleLine)
                using (var pen = new Pen(Style.BorderColor.Resolve(SystemColors.ControlDark)))
                    e.Graphics.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
        }
    }
}
