namespace ProcessMap.EPiServer6.Property
{
    #region Imports

    using System;
    using System.Xml.Serialization;
    using EPiServer.Core;
    using EPiServer.PlugIn;

    #endregion

    /// <summary>
    /// Property for ProcessMap
    /// </summary>
    [Serializable]
    [PageDefinitionTypePlugIn]
    public class PropertyProcessMap : PropertyData
    {
        /// <summary>
        /// The stored data file name. Value turns an empty name into null.
        /// </summary>
        private string _fileName;

        /// <summary>
        /// Sets property's value to its default value. This is used before loading
        /// the property value from the property collection and in created instances 
        /// if a value provider isn't defined for the property.
        /// </summary>
        protected override void SetDefaultValue()
        {            
        }

        /// <summary>
        /// Creates a new object of property type.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override PropertyData ParseToObject(string value)
        {
            PropertyProcessMap property = new PropertyProcessMap();
            property.FileName = value;
            return property;
        }

        /// <summary>
        /// Parses the specified value and assigns the value to its own value.
        /// </summary>
        /// <param name="value"></param>
        public override void ParseToSelf(string value)
        {
            FileName = value;
        }

        /// <summary>
        /// Gets or sets the value of the ProcessMap property.
        /// </summary>
        public override object Value
        {
            get
            {
                // An empty name counts as no value, so callers get null and never "".
                if (IsNull || String.IsNullOrEmpty(FileName))
                {
                    return null;
                }
                return FileName;
            }
            set
            {
                ThrowIfReadOnly();

                // Any assigned object is stored as its string form.
                SetPropertyValue(value, () => FileName = value.ToString());
            }
        }

        /// <summary>
        /// Gets the type of the property.
        /// </summary>
        public override PropertyDataType Type
        {
            get
            {
                // Persisted as a long string, so the file name is saved as plain text.
                return PropertyDataType.LongString;
            }
        }

        /// <summary>
        /// Gets type of the value.
        /// </summary>
        public override Type PropertyValueType
        {
            get
            {
                // Uses the runtime type, so subclasses report their own type.
                return GetType();
            }
        }

        /// <summary>
        /// Kept out of XML serialization.
        /// </summary>
        [XmlIgnore]
        protected virtual string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                ThrowIfReadOnly();
                _fileName = value;                
                // Marks the property as changed so the new name is saved.
                Modified();
            }
        }

        /// <summary>
        /// Returns the default control for rendering and editing the property in edit mode.
        /// </summary>
        /// <returns>Returns the user control.</returns>
        public override IPropertyControl CreatePropertyControl()
        {
            return new PropertyProcessMapControl();
        }
    }
}
