/*
 * Stores enum values as their underlying integral type and turns stored numbers back into the
 * enum. Null passes through in both directions.
 */
using System;

namespace DevExpress.Xpo.Metadata.Helpers {
	public class EnumsConverter : ValueConverter {
		Type enumType;
		public EnumsConverter(Type enumType) {
			this.enumType = enumType;
		}
		public override object ConvertFromStorageType(object value) {
			if(value != null)
				return Enum.ToObject(enumType, value);
			return null;
		}
		public override object ConvertToStorageType(object value) {
			// For an enum based on byte, a value converts to a byte.
			if(value != null)
				return Convert.ChangeType(value, StorageType);
			return null;
		}
		public override Type StorageType { 
			get { return Enum.GetUnderlyingType(enumType); }
		}
	}
}
