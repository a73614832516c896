using System;
using System.Collections;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Generators {
	public abstract class BaseQueryGenerator {
		protected JoinType currentJoinType;
		XPClassInfo classInfo;
		BaseStatement root;
		protected BaseQueryGenerator(XPClassInfo classInfo) { this.classInfo = classInfo; }
		protected BaseQueryGenerator(XPClassInfo classInfo, CollectionCriteriaPatcher collectionCriteriaPatcher) : this(classInfo) { }
		protected XPClassInfo ClassInfo { get { return classInfo; } set { classInfo = value; } }
		protected BaseStatement Root { get { return root; } }
		protected abstract void InternalGenerateSql(CriteriaOperator criteria);
		protected abstract BaseStatement CreateRootStatement(DBTable table, string alias);
		protected virtual void InitData() { throw new NotImplementedException(); }
		protected virtual OperandValue ProcessOperand(OperandValue theOperand) { throw new NotImplementedException(); }
		protected virtual OperandValue GetConstParameter(object value) { throw new NotImplementedException(); }
		protected internal virtual string GetNextNodeAlias() { throw new NotImplementedException(); }
		protected internal virtual PropertyAlias GetPropertyNode(string propertyPath, JoinType type) { throw new NotImplementedException(); }
		protected BaseStatement GenerateSql(CriteriaOperator criteria) { throw new NotImplementedException(); }
		protected CriteriaOperator PatchCriteria(CriteriaOperator criteria) { throw new NotImplementedException(); }
		protected void BuildAssociationTree(CriteriaOperator criteria) { throw new NotImplementedException(); }
		protected object Process(CriteriaOperator criteria) { throw new NotImplementedException(); }
		protected ArrayList GetMembers(XPMemberInfo member) { throw new NotImplementedException(); }
	}
	public class PropertyAlias {
		public string MappingField { get { throw new NotImplementedException(); } }
		public JoinNode Node { get { throw new NotImplementedException(); } }
		public IEnumerable SubMembers { get { throw new NotImplementedException(); } }
	}
	public class MemberRecord {
		public XPMemberInfo Member { get { throw new NotImplementedException(); } }
		public string MappingField { get { throw new NotImplementedException(); } }
	}
}
