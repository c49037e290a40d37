/*
 * Defines the ProcessMap property type: it wraps a ProcessMapDataType value, takes
 * PropertyProcessMapSettings as its settings and carries the "processmap" hint that the editor
 * descriptor targets. Parsing a string gives a new property holding the parsed value, and
 * rendering goes through PropertyProcessMapControl.
 */
using EPiServer.Core;
using EPiServer.Core.PropertySettings;
using EPiServer.PlugIn;
using ProcessMap.EPiServer7.Common;

namespace ProcessMap.EPiServer7.Property
{
    [PropertySettings(typeof (PropertyProcessMapSettings))]
    [PropertyDefinitionTypePlugIn(Description = "ProcessMap Property", DisplayName = "ProcessMap")]
    [EPiServer.Framework.DataAnnotations.EditorHint("processmap")]
    public class PropertyProcessMap : PropertyProcessMapBase
    {
        public PropertyProcessMap()
        {
        }

        public PropertyProcessMap(ProcessMapDataType value)
        {
            MProcessMapDataType = value;
        }

        public override PropertyData ParseToObject(string value)
        {
            var processMapDataType = ProcessMapDataType.Parse(value);
            return new PropertyProcessMap(processMapDataType);
        }

        public override EPiServer.Core.IPropertyControl CreatePropertyControl()
        {
            return new PropertyProcessMapControl();
        }
    }
}
