using System;
using System.Reflection;
using MindFusion.Diagramming;

namespace ProcessMapEditor.Data.Util
{
    public static class MindFusionHelper
    {
        /// <summary>
        /// Gets the arrow head of that name (as the ArrowHeads members are named, any case).
        /// </summary>
        public static Shape GetArrorHeadFromName(string name)
        {
            foreach (MemberInfo member in typeof(ArrowHeads).GetMember(name ?? "", BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase))
            {
                object head = member is FieldInfo ? ((FieldInfo)member).GetValue(null) : (member as PropertyInfo)?.GetValue(null, null);
                if (head is Shape) return (Shape)head;
            }
            throw new ArgumentException("Unknown arrow head: " + name, "name");
        }
    }
}
