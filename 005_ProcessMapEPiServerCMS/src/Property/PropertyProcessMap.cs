/*
 * EPiServer page property that stores a ProcessMap reference as a single string, typically an XML
 * file name with an optional "|" suffix. It is exposed as a LongString, and edits are made through
 * PropertyProcessMapControl.
 */
using System;
using System.Xml.Serialization;
using EPiServer;
using EPiServer.Core;
using EPiServer.PlugIn;

namespace ProcessMap.EPiServerCMS.Property
{
	[Serializable]
	[PageDefinitionTypePlugIn]
	public class PropertyProcessMap : PropertyData
	{
		private string _fileName;

		protected override void SetDefaultValue()
		{
		}

		public override PropertyData ParseToObject(string value)
		{
			return new PropertyProcessMap { FileName = value };
		}

		public override void ParseToSelf(string value)
		{
			FileName = value;
		}

		/// <summary>
		/// Reads null both when the property is marked null and when the file name is empty, so
		/// callers never see an empty string.
		/// </summary>
		public override object Value
		{
			get
			{
				if (IsNull || string.IsNullOrEmpty(FileName))
				{
					return null;
				}
				return FileName;
			}
			set
			{
				ThrowIfReadOnly();
				// SetPropertyValue runs the delegate that stores value.ToString() as the file
				// name, which in turn marks the property as modified.
				SetPropertyValue(value,
					delegate
					{
						FileName = value.ToString();
					});
			}
		}

		public override PropertyDataType Type
		{
			get
			{
				return PropertyDataType.LongString;
			}
		}

		public override Type PropertyValueType
		{
			get
			{
				return typeof(string);
			}
		}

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
				Modified();
			}
		}

		public override IPropertyControl CreatePropertyControl()
		{
			return new PropertyProcessMapControl();
		}
	}
}
