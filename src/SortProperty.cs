/*
 * SortProperty pairs a property name and a sorting direction with an owning typed list.
 * SortingCollection holds an ordered set of them and stamps its own owner on each one it receives.
 * A type converter lets designers serialize a SortProperty as a call to its name-and-direction
 * constructor.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Reflection;
using System.Drawing.Design;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata.Helpers;
using DevExpress.Data.Filtering.Exceptions;

namespace DevExpress.Xpo {
	[TypeConverter(typeof(SortPropertyConverter))]
	public sealed class SortProperty {
		string propertyName;
		SortingDirection direction;
		internal ITypedList owner;
		[Browsable(false)]
		public ITypedList Owner { get { return owner; } }
		[Editor("DevExpress.Xpo.Design.CollectionPropertyNameEditor, DevExpress.Xpo.v6.1.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
		[DefaultValue("")]
		public string PropertyName { get { return propertyName; } set { propertyName = value; } }
		[DefaultValue(SortingDirection.Ascending)]
		public SortingDirection Direction { get { return direction; } set { direction = value; } }
		public SortProperty(string propertyName, SortingDirection direction) {
			this.propertyName = propertyName;
			this.direction = direction;
		}
		/// <summary>
		/// The default is an empty property name sorted ascending.
		/// </summary>
		public SortProperty() : this(string.Empty, SortingDirection.Ascending) { }
		public SortProperty(ITypedList owner) : this() {
			this.owner = owner;
		}
		internal class SortPropertyConverter : TypeConverter {
			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
				if(destinationType == typeof(InstanceDescriptor))
					return true;
				return base.CanConvertTo(context, destinationType);
			}
			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object val, Type destinationType) {
				if(destinationType == typeof(InstanceDescriptor)) {
					ConstructorInfo ctor;
					// Only the name and direction are emitted, so the owner is not serialized.
					// Other values and target types fall back to the base converter.
					if(val is SortProperty && null != (ctor = typeof(SortProperty).GetConstructor(new Type[] { typeof(string), typeof(SortingDirection) }))) {
						return new InstanceDescriptor(ctor, new Object[] {
							((SortProperty)val).PropertyName, ((SortProperty)val).Direction });
					}
				}
				return base.ConvertTo(context, culture, val, destinationType);
			}
		}
	}
	[ListBindable(BindableSupport.No)]
	public sealed class SortingCollection : CollectionBase {
		ITypedList owner;
		/// <summary>
		/// This constructor leaves the owner null, so items added later get a null owner.
		/// </summary>
		public SortingCollection() {
		}
		public SortingCollection(ITypedList owner) : this(owner, new SortProperty[] { }) { }
		public SortingCollection(ITypedList owner, params SortProperty[] sortProperties) {
			this.owner = owner;
			AddRange(sortProperties);
		}
		public void Add(SortProperty sortProperty) {
			// Adding overwrites the item's owner, so a SortProperty put into several collections
			// reports the last one it was added to.
			sortProperty.owner = owner;
			InnerList.Add(sortProperty);
		}
		public void AddRange(SortProperty[] sortProperties) {
			foreach(SortProperty sp in sortProperties)
				Add(sp);
		}
		public void Add(SortingCollection sortProperties) {
			foreach(SortProperty sp in sortProperties)
				Add(sp);
		}
		/// <summary>
		/// Add writes to InnerList, which skips CollectionBase's insert hooks. This hook covers
		/// inserts made through the IList interface, which go through List.
		/// </summary>
		protected override void OnInsertComplete(int index, object value) {
			((SortProperty)value).owner = owner;
		}
		public SortProperty this[int index] { get { return (SortProperty)List[index]; } }
	}
}
