/*
 * Registers the client editor for ProcessMapDataType properties under the "processmap" UI hint and
 * fills the configuration that the browser-side editor receives. When the edit metadata is built,
 * it reads the content's own ID, its parent ID and its folder ID from sibling properties. It then
 * fetches localized button texts, falling back to English, and adds these together with the XML
 * data directory and two line offsets set to zero.
 */
using System;
using System.Collections.Generic;
using System.Text;

using EPiServer;
using System.IO;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using ProcessMap.EPiServer7.Common;
using EPiServer.Shell.ObjectEditing;
using ProcessMap.EPiServer7.Common.Core;
using ProcessMap.EPiServer7.Property;
using EPiServer.Framework.Localization;

namespace ProcessMap.EPiServer7.Plugins.ProcessMap
{
    [EPiServer.Shell.ObjectEditing.EditorDescriptors.EditorDescriptorRegistration(TargetType = typeof(ProcessMapDataType), UIHint = "processmap")]
    public class ProcessMapEditorDescriptor : EPiServer.Shell.ObjectEditing.EditorDescriptors.EditorDescriptor
    {
        public ProcessMapEditorDescriptor()
        {
            this.ClientEditingClass = "processmap.editors.PropertyProcessMapEditor";
        }

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            base.ModifyMetadata(metadata, attributes);

            // Common attributes
            var property = (PropertyProcessMap)metadata.Model;
            PropertyProcessMapControl propertyControl = (PropertyProcessMapControl)property.CreatePropertyControl();
            // These are sibling properties on the same content. If either one is missing or does
            // not hold a ContentReference, its ID stays 0.
            var contentLinkProperty = property.Parent["icontent_contentlink"];
            var parentLinkProperty = property.Parent["icontent_parentlink"];
            int pageId = 0;
            int parentPageId = 0;
            if(contentLinkProperty != null && contentLinkProperty.Value is ContentReference)
            {
                pageId = (contentLinkProperty.Value as ContentReference).ID;
            }
            if (parentLinkProperty != null && parentLinkProperty.Value is ContentReference)
            {
                parentPageId = (parentLinkProperty.Value as ContentReference).ID;
            }
            // The value -1 is kept when the content has no PageFolderID property; otherwise the
            // raw value is passed on whatever its type.
            object folderId = -1;
            if (property.Parent["PageFolderID"] != null)
            {
                folderId = property.Parent["PageFolderID"].Value;
            }

            // Localized strings
            string editButtonString = LocalizationService.Current.GetString("/ProcessMapExtension/Edit/EditProcessMap", "Edit process map");
            string deleteButtonString = LocalizationService.Current.GetString("/ProcessMapExtension/Edit/Delete", "Delete");
            string deleteConfirmMessage = LocalizationService.Current.GetString("/ProcessMapExtension/Edit/ConfirmDelete", "Are you sure you want to delete this process map?");

            // A DirectoryInfo object, not a plain path string, is what goes into the configuration
            // below.
            var directory = new DirectoryInfo(DataService.Instance.ProcessMapXmlDataPath);

            // Each key is added with Add, which for a dictionary throws if the key is already
            // present.
            metadata.EditorConfiguration.Add("editButtonString", editButtonString);
            metadata.EditorConfiguration.Add("deleteButtonString", deleteButtonString);
            metadata.EditorConfiguration.Add("deleteConfirmMessage", deleteConfirmMessage);
            metadata.EditorConfiguration.Add("processMapXmlDataPath", directory);
            metadata.EditorConfiguration.Add("epiPageId", pageId);
            metadata.EditorConfiguration.Add("epiParentPageId", parentPageId);
            metadata.EditorConfiguration.Add("epiFolderId", folderId);
            metadata.EditorConfiguration.Add("verticalLine", 0);
            metadata.EditorConfiguration.Add("horizontalLine", 0);
        }
    }
}
