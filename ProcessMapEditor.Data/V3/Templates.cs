/*
 * Builds four item templates once, each a MindFusion shape with a 90-degree gradient from white to
 * its own colour, and maps a map item's Template attribute to one of them by name, with Default
 * for any name not found.
 */
using System;
using System.Linq;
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

        public static readonly ProcessMapItemTemplate DecisionTemplate =
            new ProcessMapItemTemplate("Decision", Shapes.Decision, new LinearGradientBrush(Color.White, Color.FromArgb(255, 226, 150), 90f));

        public static readonly ProcessMapItemTemplate TerminatorTemplate =
            new ProcessMapItemTemplate("Terminator", Shapes.Terminator, new LinearGradientBrush(Color.White, Color.FromArgb(170, 225, 170), 90f));

        public static readonly ProcessMapItemTemplate DocumentTemplate =
            new ProcessMapItemTemplate("Document", Shapes.Document, new LinearGradientBrush(Color.White, Color.FromArgb(220, 220, 220), 90f));

        /// <summary>
        /// Static initializers run in textual order, so All must stay below the four fields it
        /// lists; moved above them, it would hold nulls.
        /// </summary>
        private static readonly ProcessMapItemTemplate[] All = { DefaultTemplate, DecisionTemplate, TerminatorTemplate, DocumentTemplate };

        /// <summary>
        /// The template of that name (any case), or DefaultTemplate.
        /// </summary>
        public static ProcessMapItemTemplate GetTemplate(string name)
        {
            // Case is ignored, so "DECISION" gives DecisionTemplate; null, "" or an unknown name
            // matches nothing and falls back to DefaultTemplate.
            return All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? DefaultTemplate;
        }
    }
}
