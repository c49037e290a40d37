namespace ProcessMap.Server.Common
{
    /// <summary>
    /// A rendered map: PNG bytes, its HTML image map, the image URL and the alt text.
    /// </summary>
    public class ProcessMapImageData
    {
        public byte[] Data { get; set; }

        public string Html { get; set; }

        public string ImageUrl { get; set; }

        public string AltText { get; set; }
    }
}
