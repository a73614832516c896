/*
 * Works out the .NET type that a criteria expression yields when it is evaluated against a
 * persistent class's metadata. A property operand takes the type of the last member in its
 * resolved path. An aggregate gives bool for Exists and Int32 for Count; otherwise it takes the
 * type of its aggregated expression. Callers use the static ResolveType, which binds a new
 * resolver to the class and runs the base Process over the tree.
 */
using System;
using DevExpress.Xpo.Metadata;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Helpers;

namespace DevExpress.Xpo {
	internal class CriteriaTypeResolver : CriteriaTypeResolverBase, IClientCriteriaVisitor {
		XPClassInfo classInfo;
		object IClientCriteriaVisitor.Visit(OperandProperty theOperand) {
			DevExpress.Xpo.Metadata.Helpers.MemberInfoCollection ma = new DevExpress.Xpo.Metadata.Helpers.MemberInfoCollection(classInfo, theOperand.PropertyName, false);
			return ma[ma.Count - 1].MemberType;
		}
		object IClientCriteriaVisitor.Visit(AggregateOperand theOperand) {
			switch (theOperand.AggregateType) {
				case Aggregate.Exists:
					return typeof(bool);
				case Aggregate.Count:
					return typeof(Int32);
				default:
					if (!object.ReferenceEquals(theOperand.CollectionProperty, null)) {
						DevExpress.Xpo.Metadata.Helpers.MemberInfoCollection ma = new DevExpress.Xpo.Metadata.Helpers.MemberInfoCollection(classInfo, theOperand.CollectionProperty.PropertyName, false);
						// When a collection property is named, a fresh resolver bound to the
						// collection's element class resolves the aggregated expression, not this
						// resolver.
						return ResolveType(ma[ma.Count - 1].CollectionElementType, theOperand.AggregatedExpression);
					} else {
						return Process(theOperand.AggregatedExpression);
					}
			}
		}
		CriteriaTypeResolver(XPClassInfo info) {
			this.classInfo = info;
		}
		public static Type ResolveType(XPClassInfo info, CriteriaOperator criteria) {
			return new CriteriaTypeResolver(info).Process(criteria);
		}
	}
}
