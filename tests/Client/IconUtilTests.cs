/*
 * Renders the client's toolbar icons through IconUtil and judges them by their pixels, not by
 * exact images. DarkPixels is the shared measure: a test counts opaque dark pixels over a column
 * range and compares two renderings, or it samples single pixels for colour and transparency.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using MindFusion.Diagramming;
using ProcessMap.Client;
using ProcessMapEditor.Data.V3;
using Xunit;
using SolidBrush = MindFusion.Drawing.SolidBrush;
using LinearGradientBrush = MindFusion.Drawing.LinearGradientBrush;

namespace ProcessMap.Tests.Client
{
    public class IconUtilTests
    {
        /// <summary>
        /// Counts pixels in columns fromX up to toX, excluding toX and clamped to the width, that
        /// are more than half opaque (alpha above 128) and have HSL brightness below 0.3. Pure
        /// black has brightness 0 and counts; pure red has 0.5 and does not. The cast throws if the
        /// image is not a Bitmap.
        /// </summary>
        private static int DarkPixels(Image image, int fromX, int toX)
        {
            var bitmap = (Bitmap)image;
            int count = 0;
            for (int x = fromX; x < Math.Min(toX, bitmap.Width); x++)
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    if (c.A > 128 && c.GetBrightness() < 0.3f) count++;
                }
            return count;
        }

        [Fact]
        public void LinkImage_ShowsItsHeadAtTheLeftEnd()
        {
            Image triangle = IconUtil.GetLinkImage(ArrowHeads.Triangle, ArrowHeads.None, false);
            Image none = IconUtil.GetLinkImage(ArrowHeads.None, ArrowHeads.None, false);
            // The two images must be the same size so that the left quarters cover the same
            // columns.
            Assert.Equal(none.Size, triangle.Size);
            // A triangle head must add more than ten dark pixels to the left quarter, compared
            // with the same link drawn without heads.
            Assert.True(DarkPixels(triangle, 0, triangle.Width / 4) > DarkPixels(none, 0, none.Width / 4) + 10);
            // The top-right corner must be fully transparent, so no background fills the icon.
            Assert.Equal(0, ((Bitmap)triangle).GetPixel(triangle.Width - 1, 0).A);
        }

        [Fact]
        public void TemplateImage_ShowsTheTemplatesShape()
        {
            var image = (Bitmap)IconUtil.GetTemplateImage(Templates.DefaultTemplate, false);
            Assert.True(image.GetPixel(image.Width / 2, image.Height / 2).A > 200);
            Assert.Equal(0, image.GetPixel(image.Width - 1, image.Height - 1).A);
        }

        [Fact]
        public void LineStyleImage_DashedHasGapsThatSolidLacks()
        {
            Image dashed = IconUtil.GetLineStyleImage(DashStyle.Dash, null);
            Image solid = IconUtil.GetLineStyleImage(DashStyle.Solid, null);
            Image compound = IconUtil.GetLineStyleImage(null, new[] { 0f, 0.3f, 0.7f, 1f });
            // Gaps make the dashed line darken fewer pixels than the solid one. The compound line,
            // given the offset pairs 0 to 0.3 and 0.7 to 1, must darken more.
            Assert.True(DarkPixels(dashed, 0, dashed.Width) < DarkPixels(solid, 0, solid.Width));
            Assert.True(DarkPixels(compound, 0, compound.Width) > DarkPixels(solid, 0, solid.Width));
        }

        [Fact]
        public void GradientAndColourImages_ShowTheirColours()
        {
            var gradient = (Bitmap)IconUtil.GetGradientBrushImage(new LinearGradientBrush(Color.White, Color.Blue, 90f));
            Assert.NotEqual(gradient.GetPixel(gradient.Width / 2, 2), gradient.GetPixel(gradient.Width / 2, gradient.Height - 3));
            var red = (Bitmap)IconUtil.GetColorImage("#FF0000");
            // The colours are compared by ToArgb because Color equality also weighs whether a
            // colour is named, and GetPixel does not return the named Color.Red.
            Assert.Equal(Color.Red.ToArgb(), red.GetPixel(red.Width / 2, red.Height / 2).ToArgb());
        }

        [Fact]
        public void ArrowHeadImage_ByName_IgnoresSpacesAndRefusesUnknownNames()
        {
            // Spaces in the name are ignored. An unknown name throws ArgumentException, and null
            // throws ArgumentNullException; the cast binds that call to the string overload.
            Image byName = IconUtil.GetArrowHeadImage("Tri angle");
            Assert.True(DarkPixels(byName, 0, byName.Width / 3) > 10);
            Assert.Throws<ArgumentException>(() => IconUtil.GetArrowHeadImage("NoSuchHead"));
            Assert.Throws<ArgumentNullException>(() => IconUtil.GetArrowHeadImage((string)null));
        }
    }
}
