using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Linq;
using MindFusion.Diagramming;
using ProcessMap.Server.Common;
using ProcessMap.Server.Configuration;
using ProcessMapEditor.Data.V3;

namespace ProcessMap.Server
{
    /// <summary>
    /// Renders maps and hands out the data service and config that the configuration names.
    /// </summary>
    public class ServerDataFactory
    {
        /// <summary>
        /// The map name in the HTML that CreateProcessMapImageData makes; FixHtml replaces it.
        /// </summary>
        public const string DefaultMapName = "ProcessMap";

        private const float Zoom = 100f;

        private static readonly ServerDataFactory _instance = new ServerDataFactory();

        private IServerDataServiceFactory _factory;

        public static ServerDataFactory Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The service of the IServerDataServiceFactory named by the section's dataServiceFactory
        /// attribute (created once; the type may be internal).
        /// </summary>
        public IServerDataService GetDataService(string serviceUrl)
        {
            if (_factory == null)
            {
                _factory = (IServerDataServiceFactory)Create(ProcessMapConfigurationSection.Instance.DataServiceFactory, "dataServiceFactory");
            }
            return _factory.GetService(serviceUrl);
        }

        /// <summary>
        /// A new instance of the type named by the section's config attribute (an IConfig).
        /// </summary>
        public T GetConfig<T>() where T : class
        {
            return (T)Create(ProcessMapConfigurationSection.Instance.Config, "config");
        }

        /// <summary>
        /// Draws the map XML to PNG bytes, with an HTML image map holding one area per item that has
        /// a link target, and the alt text.
        /// </summary>
        public ProcessMapImageData CreateProcessMapImageData(string xml)
        {
            ProcessMapDocument map = ProcessMapDocument.Load(xml);
            var data = new ProcessMapImageData { AltText = ProcessMapUtil.GetAltText(xml) };
            using (var diagram = new Diagram())
            {
                var nodes = new Dictionary<string, ShapeNode>();
                foreach (ProcessMapItem item in map.Items)
                {
                    ShapeNode node = diagram.Factory.CreateShapeNode(item.X, item.Y, item.Width, item.Height);
                    Templates.GetTemplate(item.Template).ApplyTemplate(node);
                    node.Text = item.Text;
                    node.ToolTip = item.Text;
                    node.HyperLink = item.Link;
                    if (item.Id != null)
                    {
                        nodes[item.Id] = node;
                    }
                }
                foreach (ProcessMapLink link in map.Links)
                {
                    if (link.From != null && link.To != null && nodes.ContainsKey(link.From) && nodes.ContainsKey(link.To))
                    {
                        DiagramLink line = diagram.Factory.CreateDiagramLink(nodes[link.From], nodes[link.To]);
                        line.HeadShape = Shape.FromId(link.Head) ?? line.HeadShape;
                    }
                }

                RectangleF clip = diagram.GetContentBounds();
                using (Image image = diagram.CreateImage(clip, Zoom))
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    data.Data = stream.ToArray();
                }

                var html = new XElement("map", new XAttribute("name", DefaultMapName));
                foreach (ShapeNode node in diagram.Nodes)
                {
                    if (!string.IsNullOrWhiteSpace(node.HyperLink))
                    {
                        Rectangle r = Diagram.DocToImage(clip, Zoom, node.Bounds);
                        html.Add(new XElement("area", new XAttribute("shape", "rect"),
                            new XAttribute("coords", r.Left + "," + r.Top + "," + r.Right + "," + r.Bottom),
                            new XAttribute("href", node.HyperLink.Trim()), new XAttribute("title", node.ToolTip ?? ""), new XAttribute("alt", node.ToolTip ?? "")));
                    }
                }
                data.Html = html.ToString();
            }
            return data;
        }

        private static object Create(string typeName, string attribute)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                throw new InvalidOperationException("The " + ProcessMapConfigurationSection.SectionName + " section of web.config has no " + attribute + " type.");
            }
            return Activator.CreateInstance(Type.GetType(typeName, true), true);
        }
    }
}
