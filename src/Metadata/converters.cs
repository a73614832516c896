/*
 * Converts property values to and from storage. DateTime values are stored as UTC and read back as
 * local time, and images are stored as byte arrays through System.Drawing's ImageConverter.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace DevExpress.Xpo.Metadata {
	public class UtcDateTimeConverter : ValueConverter {
		public override object ConvertFromStorageType(object value) {
			// Null passes through both ways; any non-null value must be a boxed DateTime.
			return value == null ? null : (object)((DateTime)value).ToLocalTime();
		}
		public override object ConvertToStorageType(object value) {
			return value == null ? null : (object)((DateTime)value).ToUniversalTime();
		}
		public override Type StorageType { get { return typeof(DateTime); } }
	}
	public class ImageValueConverter : ValueConverter {
		public override Type StorageType { get { return typeof(byte[]); } }
		public override object ConvertToStorageType(object value) {
			// Null images store as null without creating a converter.
			if(value == null)
				return null;
			ImageConverter ic = new ImageConverter();
			return ic.ConvertTo(value, StorageType);
		}
		public override object ConvertFromStorageType(object value) {
			if(value == null)
				return null;
			ImageConverter ic = new ImageConverter();
			return ic.ConvertFrom(value);
		}
	}
}
