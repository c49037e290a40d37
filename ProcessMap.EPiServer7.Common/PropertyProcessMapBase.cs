/*
 * Keeps a map property's value as a ProcessMapDataType and converts text through
 * ProcessMapDataType.Parse, so a blank text leaves no map and IsNull true.
 */
using System;
using EPiServer.Core;

namespace ProcessMap.EPiServer7.Common
{
    /// <summary>
    /// A property holding a map (ProcessMapDataType); a text set as its value is parsed.
    /// </summary>
    [Serializable]
    public abstract class PropertyProcessMapBase : PropertyData
    {
        /// <summary>
        /// Null means the property holds no map.
        /// </summary>
        protected ProcessMapDataType MProcessMapDataType;

        public override object Value
        {
            get { return MProcessMapDataType; }
            set
            {
                // Throws for a read-only property before anything changes.
                ThrowIfReadOnly();
                SetPropertyValue(value, () =>
                {
                    // A ProcessMapDataType is kept as it is; any other value is turned into text
                    // and parsed, so "a.xml| Start" is kept trimmed.
                    MProcessMapDataType = value as ProcessMapDataType ?? ProcessMapDataType.Parse(value.ToString());
                    Modified();
                });
            }
        }

        public override bool IsNull
        {
            get { return MProcessMapDataType == null; }
        }

        public override PropertyDataType Type
        {
            // Stored as a long string holding the file name and the map text.
            get { return PropertyDataType.LongString; }
        }

        public override Type PropertyValueType
        {
            get { return typeof(ProcessMapDataType); }
        }

        public override void ParseToSelf(string value)
        {
            // Goes through Value, so the read-only check and the parsing apply.
            Value = value;
        }

        protected override void SetDefaultValue()
        {
            MProcessMapDataType = null;
        }
    }
}
