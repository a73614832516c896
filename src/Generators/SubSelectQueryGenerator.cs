/*
 * Builds a nested SELECT over a collection property: the criteria are patched, an association tree
 * is built from them, and the aggregated expression, if one is given, becomes the selected column.
 * Paths starting with "^." are rewritten against the outer property path and resolved by the
 * parent generator, so those joins land in the outer query. The many-to-many subclass queries the
 * link class instead and routes local paths through the link property.
 */
using System;
using System.Collections.Generic;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Data.Filtering;
namespace DevExpress.Xpo.Generators {
    public class SubSelectQueryGenerator : BaseQueryGenerator {
        string propertyName;
        BaseQueryGenerator parent;
        CriteriaOperator aggregateProperty;
        protected override void InternalGenerateSql(CriteriaOperator criteria) {
            CriteriaOperator fixedCriteria=PatchCriteria(criteria);
            // The tree is built from the patched criteria, and the selected value is added only
            // after that.
            BuildAssociationTree(fixedCriteria);
            AddSelectValue();
        }
        void AddSelectValue() {
            if (!ReferenceEquals(aggregateProperty, null)) {
                object field = Process(aggregateProperty);
                // A PropertyAlias becomes a column operand qualified by its node's alias, and any
                // other result is added as an operator; with no aggregate property, no column is
                // added.
                if (field is PropertyAlias) {
                    PropertyAlias pa = (PropertyAlias)field;
                    Root.Operands.Add(new QueryOperand(pa.Node.GetColumn(pa.MappingField), pa.Node.Alias));
                } else {
                    Root.Operands.Add((CriteriaOperator)field);
                }
            }
        }
        protected internal override string GetNextNodeAlias() {
            // Aliases come from the parent so that they never clash with aliases in the outer
            // statement.
            return parent.GetNextNodeAlias();
        }
        protected internal override PropertyAlias GetPropertyNode(string propertyPath, JoinType type) {
            if (propertyPath.StartsWith("^.")) {
                // Example: propertyName "A.B.Coll" gives deepness 2, and path "^.X" gives position
                // 0-4=-4, so deepness becomes 0 and position 0. Removing two characters leaves
                // "X", and inserting "A.B." yields "A.B.X" for the parent.
                int prefixDeepness = propertyName.Split('.').Length - 1;
                int prefixPosition = propertyPath.LastIndexOf("^.") - prefixDeepness * 2;
                if (prefixPosition < 0) {
                    prefixDeepness += prefixPosition / 2;
                    prefixPosition = 0;
                }
                propertyPath = propertyPath.Remove(prefixPosition, (prefixDeepness * 2) + 2);
                int lastDotIndex = propertyName.LastIndexOf('.');
                if (lastDotIndex > 0) {
                    propertyPath = propertyPath.Insert(prefixPosition, propertyName.Substring(0, lastDotIndex + 1));
                }
                return parent.GetPropertyNode(propertyPath, type);
            } else {
                return base.GetPropertyNode(propertyPath, type);
            }
        }
        public SubSelectQueryGenerator(BaseQueryGenerator parent, string propertyName, XPClassInfo objectInfo, CriteriaOperator aggregateProperty, Data.Filtering.Aggregate aggregate, CollectionCriteriaPatcher collectionCriteriaPatcher) : base(objectInfo, collectionCriteriaPatcher) {
            this.aggregateProperty = aggregateProperty;
            this.propertyName = propertyName;
            this.parent = parent;
        }
        public BaseStatement GenerateSelect(CriteriaOperator criteria) {
            return GenerateSql(criteria);
        }
        protected override BaseStatement CreateRootStatement(DBTable table, string alias) {
            return new SelectStatement(table, alias);
        }
    }
    public class ManySubSelectQueryGenerator : SubSelectQueryGenerator {
        XPMemberInfo refProperty;
        protected internal override PropertyAlias GetPropertyNode(string propertyPath, JoinType type) {
            // "!" stands for the related property on the link class; other local paths are
            // prefixed with the link property, and "^." paths are passed on unchanged.
            if (propertyPath == "!") {
                propertyPath = refProperty.ManyToManyRelatedProperty.Name;
            } else if (!propertyPath.StartsWith("^.")) {
                propertyPath = refProperty.Name + '.' + propertyPath;
            }
            return base.GetPropertyNode(propertyPath, type);
        }
        public ManySubSelectQueryGenerator(XPMemberInfo refProperty, BaseQueryGenerator parent, string propertyName, CriteriaOperator aggregateProperty, Data.Filtering.Aggregate aggregate, CollectionCriteriaPatcher collectionCriteriaPatcher) : base(parent, propertyName, refProperty.IntermediateClass, aggregateProperty, aggregate, collectionCriteriaPatcher) {
            this.refProperty = refProperty;
        }
    }
}
