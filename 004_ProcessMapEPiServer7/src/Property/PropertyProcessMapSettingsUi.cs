/*
 * Admin control for ProcessMap property settings; its load and update methods are empty, so no
 * setting is shown or saved through it.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core.PropertySettings;
using EPiServer.Web;
using ProcessMap.EPiServer7.Common;

namespace ProcessMap.EPiServer7.Property
{
    public class PropertyProcessMapSettingsUi : PropertySettingsControlBase
    {
        public override void LoadSettingsUI(IPropertySettings settings)
        {
        }

        public override void UpdateSettings(IPropertySettings settings)
        {
        }
    }
}
