/*
 * Holds the Width and Height settings of a ProcessMap property, serialized through their
 * DataMember attributes and edited through PropertyProcessMapSettingsUi. The defaults are a fresh
 * instance, so both values start at zero.
 */
using EPiServer.Core;
using EPiServer.Core.PropertySettings;
using EPiServer.Web.PropertyControls;
using System.Web.UI;
using EPiServer.Core.Html;
using System.Runtime.Serialization;
using EPiServer.Data.Dynamic;


namespace ProcessMap.EPiServer7.Property
{
    [PropertySettingsUI(AdminControl = typeof(PropertyProcessMapSettingsUi))]
    [EPiServerDataStore(AutomaticallyRemapStore = true)]
    [DataContract]
    public class PropertyProcessMapSettings : PropertySettingsBase
    {
        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        public override IPropertySettings GetDefaultValues()
        {
            return new PropertyProcessMapSettings();
        }
    }
}
