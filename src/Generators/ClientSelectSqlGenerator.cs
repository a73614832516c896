/*
 * Builds a SelectStatement for one persistent class from a filter, output columns, sort list,
 * grouping and a group condition. The static GenerateSelect overloads create a generator that
 * holds these inputs, run GenerateSql with the filter, and then set the row limit on the result.
 * InternalGenerateSql fills the root statement in a fixed order: columns, filter, grouping, group
 * condition and sorting. Columns, grouping and sort expressions are processed while
 * currentJoinType is LeftOuter, and it is reset to Inner afterwards.
 */
using System.Collections;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;

using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.Helpers;

namespace DevExpress.Xpo.Generators {
	public class ClientSelectSqlGenerator : BaseQueryGenerator {
		private CriteriaOperatorCollection grouping;
		private CriteriaOperator groupCriteria;
		CriteriaOperatorCollection properties;
		SortingCollection sorting;
		CriteriaOperatorCollection Properties { get { return properties; } }
		protected SelectStatement Root { get { return (SelectStatement)base.Root; } }
		protected override BaseStatement CreateRootStatement(DBTable table, string alias) {
			return new SelectStatement(table, alias);
		}
		private void BuildAssociationByGrouping() {
			if(grouping == null) return;
			Root.GroupProperties.AddRange(BuildAssociation(grouping));
		}
		/// <summary>
		/// Processes each operator and flattens any PropertyAlias result into one QueryOperand per
		/// sub-member column on the alias node; for example, a reference whose mapping has two
		/// fields yields two columns. Any other result is cast to CriteriaOperator and added as is.
		/// The finally block restores Inner even if Process throws, so later filter processing does
		/// not inherit LeftOuter.
		/// </summary>
		ArrayList BuildAssociation(CriteriaOperatorCollection properties) {
			ArrayList list = new ArrayList();
			currentJoinType = JoinType.LeftOuter;
			try {
				foreach(CriteriaOperator criteriaOperator in properties) {
					object r = Process(criteriaOperator);
					PropertyAlias pAlias = r as PropertyAlias;
					if(pAlias != null) {
						foreach(MemberRecord record in pAlias.SubMembers) {
							list.Add(new QueryOperand(pAlias.Node.GetColumn(record.MappingField), pAlias.Node.Alias));
						}
					} else
						list.Add((CriteriaOperator)r);
				}
			} finally {
				currentJoinType = JoinType.Inner;
			}
			return list;
		}
		private void BuildAssociationByGroupCriteria() {
			// Runs without a null check, unlike grouping and sorting, so whatever Process returns
			// for a null groupCriteria becomes the group condition.
			Root.GroupCondition = (CriteriaOperator)Process(groupCriteria);
		}
		private void BuildAssociationBySorting() {
			if(sorting == null || sorting.Count == 0) return;
			currentJoinType = JoinType.LeftOuter;
			try {
				foreach(SortProperty sortProperty in sorting) {
					// Each sort name is parsed as criteria text, so it may be a path or expression
					// rather than a plain member name. A multi-column alias adds one SortingColumn
					// per column, all with the same direction.
					object r = Process(CriteriaOperator.Parse(sortProperty.PropertyName));
					PropertyAlias pAlias = r as PropertyAlias;
					if(pAlias != null) {
						foreach(MemberRecord record in pAlias.SubMembers) {
							Root.SortProperties.Add(new SortingColumn(new QueryOperand(pAlias.Node.GetColumn(record.MappingField), pAlias.Node.Alias), sortProperty.Direction));
						}
					}
					else
						Root.SortProperties.Add(new SortingColumn((CriteriaOperator)r, sortProperty.Direction));
				}
			} finally {
				currentJoinType = JoinType.Inner;
			}
		}
		private void BuildAssociationByProperties(CriteriaOperatorCollection properties) {
			if (properties == null || properties.Count == 0) return;
			Root.Operands.AddRange(BuildAssociation(properties));
		}
		/// <summary>
		/// Columns are built before the filter and sorting last, so the statement's operand, group
		/// and sort lists keep this order.
		/// </summary>
		protected override void InternalGenerateSql(CriteriaOperator criteria) {
			BuildAssociationByProperties(Properties);
			CriteriaOperator featuredCriteria = PatchCriteria(criteria);
			BuildAssociationTree(featuredCriteria);
			BuildAssociationByGrouping();
			BuildAssociationByGroupCriteria();
			BuildAssociationBySorting();
		}
		private ClientSelectSqlGenerator(XPClassInfo objectInfo, CriteriaOperatorCollection properties,
			SortingCollection sorting,
			CriteriaOperatorCollection grouping, CriteriaOperator groupCriteria, CollectionCriteriaPatcher collectionCriteriaPatcher)
			: base(objectInfo, collectionCriteriaPatcher) {
			this.sorting = sorting;
			this.properties = properties;
			this.grouping = grouping;
			this.groupCriteria = groupCriteria;
		}
		public static SelectStatement GenerateSelect(XPClassInfo objectInfo, CriteriaOperator criteria, CriteriaOperatorCollection properties,
			SortingCollection sorting,
			CriteriaOperatorCollection grouping, CriteriaOperator groupCriteria, CollectionCriteriaPatcher collectionCriteriaPatcher, int topSelectedRecords) {
			SelectStatement selectStatement = (SelectStatement)new ClientSelectSqlGenerator(objectInfo, properties, sorting, grouping, groupCriteria, collectionCriteriaPatcher).GenerateSql(criteria);
			// The limit is applied after generation, so it does not affect how the statement tree
			// is built.
			selectStatement.TopSelectedRecords = topSelectedRecords;
			return selectStatement;
		}
		public static SelectStatement GenerateSelect(XPClassInfo objectInfo, CriteriaOperator criteria, MemberPathCollection properties,
			SortingCollection sorting,
			CriteriaOperatorCollection grouping, CriteriaOperator groupCriteria, CollectionCriteriaPatcher collectionCriteriaPatcher, int topSelectedRecords) {
			// Each member path becomes an OperandProperty named by its string form, and the call
			// is handed to the criteria-based overload.
			CriteriaOperatorCollection columns = new CriteriaOperatorCollection();
			foreach(MemberInfoCollection mic in properties) {
				columns.Add(new OperandProperty(mic.ToString()));
			}
			return GenerateSelect(objectInfo, criteria, columns, sorting, grouping, groupCriteria, collectionCriteriaPatcher, topSelectedRecords);
		}
	}
}
