/*
 * Fills a DBTable from a class info: a column for each persistent member stored in the class's
 * table, the primary key, and a foreign key for each reference and, in a table of its own below a
 * persistent base class, for the key that joins it to the base class's table.
 */
using System;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Helpers {
	public static class DBTableHelper {
		public static void ProcessClassInfo(DBTable table, XPClassInfo classInfo) {
			XPMemberInfo key = classInfo.KeyProperty;
			foreach(XPMemberInfo member in classInfo.PersistentProperties) {
				if(!member.IsMappingClass(classInfo) || table.GetColumn(member.MappingField) != null)
					continue;
				Type columnType = member.ReferenceType != null ? member.ReferenceType.KeyProperty.StorageType : member.StorageType;
				bool isIdentity = member.IsKey && classInfo.TableName == classInfo.IdClass.TableName && columnType == typeof(int)
					&& ((KeyAttribute)member.GetAttributeInfo(typeof(KeyAttribute))).AutoGenerate;
				table.AddColumn(new DBColumn(member.MappingField, member.IsKey, isIdentity, columnType, member.MappingFieldSize));
				if(member.ReferenceType != null)
					table.ForeignKeys.Add(new DBForeignKey(member.MappingField, member.ReferenceType.TableName, member.ReferenceType.KeyProperty.MappingField));
			}
			if(table.PrimaryKey == null) {
				table.PrimaryKey = new DBPrimaryKey();
				table.PrimaryKey.Columns.Add(key.MappingField);
				XPClassInfo baseClass = classInfo.PersistentBaseClass;
				if(baseClass != null && baseClass.TableName != table.Name)
					table.ForeignKeys.Add(new DBForeignKey(key.MappingField, baseClass.TableName, baseClass.KeyProperty.MappingField));
			}
		}
	}
}
