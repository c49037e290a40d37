namespace ProcessMapEditor.Data.V3
{
    public static class ProcessMapUtil
    {
        /// <summary>
        /// The item texts of the map XML joined with ", " for an image's alt text ("" for an empty map).
        /// </summary>
        public static string GetAltText(string xml)
        {
            return string.Join(", ", ProcessMapDocument.Load(xml).Texts);
        }
    }
}
