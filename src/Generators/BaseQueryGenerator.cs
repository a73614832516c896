/*
 * The base of the query generators: it builds the statement tree for one class. The root node is
 * the class's table; reference paths become join nodes hung under the node that holds the
 * reference column, members mapped to another table of the class hierarchy join that table on the
 * key, aggregates over collections become nested selects, persistent aliases are expanded, and
 * values of persistent objects turn into their keys. PropertyAlias names the node and member that
 * a property path ends at; MemberRecord names one column of a member.
 */
using System;
using System.Collections;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo.Generators {
	/// <summary>
	/// Turns a criteria tree into a statement tree. GenerateSql calls InitData first, which creates
	/// Root and empties the join table, and then the derived InternalGenerateSql. The nested
	/// Visitor rebuilds each operator, and its operands come back through ProcessNested. Property
	/// paths resolve through GetPropertyNode, which keeps one join node per path prefix in
	/// joinNodes, so repeated paths share joins. Aggregates over collections run a separate
	/// SubSelectQueryGenerator that is given this generator and the current join type. Root is null
	/// until InitData runs, so GetPropertyNode needs GenerateSql to have started.
	/// </summary>
	public abstract class BaseQueryGenerator {
		/// <summary>
		/// Join type for reference joins made from property operands; it is copied into each
		/// sub-select generator.
		/// </summary>
		protected JoinType currentJoinType = JoinType.Inner;
		XPClassInfo classInfo;
		BaseStatement root;
		CollectionCriteriaPatcher collectionCriteriaPatcher;
		/// <summary>
		/// InitData does not reset this counter, so a second GenerateSql on the same generator
		/// keeps counting aliases from where the first stopped.
		/// </summary>
		int nextNodeAlias;
		// Join nodes of the current root, by path prefix (reference joins) or by path prefix and
		// table name (joins of other tables of a class hierarchy).
		Hashtable joinNodes = new Hashtable();
		readonly Visitor visitor;
		protected BaseQueryGenerator(XPClassInfo classInfo) {
			this.classInfo = classInfo;
			this.visitor = new Visitor(this);
		}
		protected BaseQueryGenerator(XPClassInfo classInfo, CollectionCriteriaPatcher collectionCriteriaPatcher) : this(classInfo) {
			this.collectionCriteriaPatcher = collectionCriteriaPatcher;
		}
		protected XPClassInfo ClassInfo { get { return classInfo; } set { classInfo = value; } }
		protected BaseStatement Root { get { return root; } }
		protected abstract void InternalGenerateSql(CriteriaOperator criteria);
		protected abstract BaseStatement CreateRootStatement(DBTable table, string alias);
		protected virtual void InitData() {
			// The root takes the first alias of the run, so a fresh generator's root is N0.
			root = CreateRootStatement(ClassInfo.Table, GetNextNodeAlias());
			joinNodes = new Hashtable();
		}
		protected virtual OperandValue ProcessOperand(OperandValue theOperand) {
			return GetConstParameter(theOperand.Value);
		}
		/// <summary>
		/// A persistent object becomes its key, and an enum becomes its underlying integral value;
		/// for example, an int-backed enum member with value 2 becomes the int 2. Any other value,
		/// null included, passes through unchanged.
		/// </summary>
		protected virtual OperandValue GetConstParameter(object value) {
			if(value != null && XPClassInfo.IsPersistentObject(value))
				return new OperandValue(ClassInfo.Dictionary.GetClassInfo(value).GetId(value));
			if(value is Enum)
				return new OperandValue(Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())));
			return new OperandValue(value);
		}
		protected internal virtual string GetNextNodeAlias() {
			// Post-increment, so successive calls give N0, N1, N2 and so on.
			return "N" + (nextNodeAlias++).ToString();
		}
		/// <summary>
		/// A cached node is returned as it is, so the table, columns and type of a later call with
		/// the same key are ignored. A new node joins on its keyColumn equal to the holder's
		/// holderColumn and hangs under the holder.
		/// </summary>
		JoinNode GetJoinNode(string key, JoinNode holder, DBTable table, string keyColumn, string holderColumn, JoinType type) {
			JoinNode node = (JoinNode)joinNodes[key];
			if(node == null) {
				node = new JoinNode(table, GetNextNodeAlias(), type);
				node.Condition = new BinaryOperator(new QueryOperand(node.GetColumn(keyColumn), node.Alias), new QueryOperand(holder.GetColumn(holderColumn), holder.Alias), BinaryOperatorType.Equal);
				holder.SubNodes.Add(node);
				joinNodes[key] = node;
			}
			return node;
		}
		/// <summary>
		/// The loop ends only by returning at the last member. For a path A.B, A's node is joined
		/// under the root with key "A."; B is then read from that node, or from a hierarchy-table
		/// join under it keyed "A.|table".
		/// </summary>
		protected internal virtual PropertyAlias GetPropertyNode(string propertyPath, JoinType type) {
			MemberInfoCollection path = new MemberInfoCollection(ClassInfo, propertyPath, true);
			JoinNode node = Root;
			XPClassInfo currentClass = ClassInfo;
			string prefix = string.Empty;
			for(int i = 0; ; i++) {
				XPMemberInfo member = path[i];
				JoinNode holder = node;
				// Key members are read from the current node without a hierarchy join.
				if(!member.IsKey) {
					DBTable table = member.GetMappingTable(currentClass);
					if(table.Name != node.TableName) {
						string keyColumn = currentClass.KeyProperty.MappingField;
						// The hierarchy join is always Inner whatever type was asked for, and the
						// "|" in its key keeps it apart from the reference joins, which are keyed
						// by the prefix alone.
						holder = GetJoinNode(prefix + "|" + table.Name, node, table, keyColumn, keyColumn, JoinType.Inner);
					}
				}
				if(i == path.Count - 1)
					return new PropertyAlias(holder, member, GetMembers(member));
				prefix += member.Name + ".";
				XPClassInfo refClass = member.ReferenceType;
				// Only reference joins use the requested join type; the join equates the
				// referenced class's key column with the member's column on the holder.
				node = GetJoinNode(prefix, holder, refClass.Table, refClass.KeyProperty.MappingField, member.MappingField, type);
				currentClass = refClass;
			}
		}
		protected BaseStatement GenerateSql(CriteriaOperator criteria) {
			InitData();
			InternalGenerateSql(criteria);
			return Root;
		}
		protected CriteriaOperator PatchCriteria(CriteriaOperator criteria) {
			if(collectionCriteriaPatcher == null)
				return criteria;
			return collectionCriteriaPatcher.PatchCriteria(ClassInfo, criteria);
		}
		protected void BuildAssociationTree(CriteriaOperator criteria) {
			// ProcessNested turns a bare property result into a column operand, so a boolean
			// property used alone still yields a condition.
			Root.Condition = ProcessNested(criteria);
		}
		protected object Process(CriteriaOperator criteria) {
			// Null operands stay null, so optional parts such as an aggregate's missing condition
			// pass through.
			if(ReferenceEquals(criteria, null))
				return null;
			return criteria.Accept(visitor);
		}
		CriteriaOperator ProcessNested(CriteriaOperator criteria) {
			object result = Process(criteria);
			PropertyAlias pa = result as PropertyAlias;
			if(pa != null)
				return new QueryOperand(pa.Node.GetColumn(pa.MappingField), pa.Node.Alias);
			return (CriteriaOperator)result;
		}
		// A value compared with a member that has a converter is compared in its storage form.
		CriteriaOperator ProcessNested(CriteriaOperator criteria, CriteriaOperator comparedWith) {
			OperandValue value = criteria as OperandValue;
			OperandProperty property = comparedWith as OperandProperty;
			// Only a plain non-null value compared with a property is converted. Persistent
			// objects are left for ProcessValue to turn into keys, and a path that resolves to no
			// members skips conversion.
			if(!ReferenceEquals(value, null) && !ReferenceEquals(property, null) && value.Value != null && !XPClassInfo.IsPersistentObject(value.Value)) {
				MemberInfoCollection path = new MemberInfoCollection(ClassInfo, property.PropertyName, true, false);
				ValueConverter converter = path.Count == 0 ? null : path[path.Count - 1].Converter;
				if(converter != null)
					criteria = new OperandValue(converter.ConvertToStorageType(value.Value));
			}
			return ProcessNested(criteria);
		}
		CriteriaOperator[] ProcessNested(CriteriaOperatorCollection operands, CriteriaOperator comparedWith) {
			CriteriaOperator[] result = new CriteriaOperator[operands.Count];
			for(int i = 0; i < result.Length; i++) {
				// Every operand is converted against the same comparedWith, so each value of an IN
				// list goes through the left operand's converter.
				result[i] = ProcessNested((CriteriaOperator)operands[i], comparedWith);
			}
			return result;
		}
		protected ArrayList GetMembers(XPMemberInfo member) {
			ArrayList list = new ArrayList();
			list.Add(new MemberRecord(member, member.MappingField));
			return list;
		}
		object ProcessProperty(OperandProperty theOperand) {
			// Paths that are not members of ClassInfo ("^." paths, the "!" and link-routed paths of
			// a many-to-many sub-select) give an empty collection and go to GetPropertyNode as they are.
			foreach(XPMemberInfo member in new MemberInfoCollection(ClassInfo, theOperand.PropertyName, true, false)) {
				// The first aliased member anywhere along the path causes the whole operand to be
				// expanded, and the expansion is processed again from the top.
				if(member.IsAliased)
					return Process(PersistentAliasesExpander.GetExpandedTopLevelCriteria(ClassInfo, theOperand).ExpandedCriteria);
			}
			return GetPropertyNode(theOperand.PropertyName, currentJoinType);
		}
		object ProcessValue(OperandValue theOperand) {
			// Persistent values go straight to GetConstParameter, so an override of ProcessOperand
			// never sees them.
			if(theOperand.Value != null && XPClassInfo.IsPersistentObject(theOperand.Value))
				return GetConstParameter(theOperand.Value);
			return ProcessOperand(theOperand);
		}
		object ProcessAggregate(AggregateOperand theOperand) {
			string collectionPath = ReferenceEquals(theOperand.CollectionProperty, null) ? null : theOperand.CollectionProperty.PropertyName;
			// Without a collection, the aggregate is built over this generator's own statement,
			// with no sub-statement.
			if(collectionPath == null || collectionPath.Length == 0)
				return new QuerySubQueryContainer(null, ProcessNested(theOperand.AggregatedExpression), theOperand.AggregateType);
			MemberInfoCollection path = new MemberInfoCollection(ClassInfo, collectionPath, true);
			XPMemberInfo member = path[path.Count - 1];
			// For "A.Items" the owner is A's referenced class; for a one-member path it is
			// ClassInfo. The "^." prefix makes the owner key refer to the outer query.
			XPClassInfo ownerClass = path.Count > 1 ? path[path.Count - 2].ReferenceType : ClassInfo;
			OperandProperty ownerKey = new OperandProperty("^." + ownerClass.KeyProperty.Name);
			SubSelectQueryGenerator generator;
			CriteriaOperator link;
			// A many-to-many collection is linked through "!" against the owner key; any other
			// collection is linked through the element's associated reference property.
			if(member.IsManyToMany) {
				generator = new ManySubSelectQueryGenerator(member, this, collectionPath, theOperand.AggregatedExpression, theOperand.AggregateType, collectionCriteriaPatcher);
				link = new BinaryOperator(new OperandProperty("!"), ownerKey, BinaryOperatorType.Equal);
			} else {
				generator = new SubSelectQueryGenerator(this, collectionPath, member.CollectionElementType, theOperand.AggregatedExpression, theOperand.AggregateType, collectionCriteriaPatcher);
				link = new BinaryOperator(new OperandProperty(member.GetAssociatedProperty().Name), ownerKey, BinaryOperatorType.Equal);
			}
			generator.currentJoinType = currentJoinType;
			BaseStatement subStatement = generator.GenerateSelect(CriteriaOperator.And(theOperand.Condition, link));
			CriteriaOperator aggregateProperty = null;
			if(!ReferenceEquals(theOperand.AggregatedExpression, null))
				aggregateProperty = (CriteriaOperator)subStatement.Operands[0];
			return new QuerySubQueryContainer(subStatement, aggregateProperty, theOperand.AggregateType);
		}
		class Visitor : IClientCriteriaVisitor {
			readonly BaseQueryGenerator owner;
			public Visitor(BaseQueryGenerator owner) {
				this.owner = owner;
			}
			public object Visit(OperandProperty theOperand) {
				return owner.ProcessProperty(theOperand);
			}
			public object Visit(AggregateOperand theOperand) {
				return owner.ProcessAggregate(theOperand);
			}
			public object Visit(OperandValue theOperand) {
				return owner.ProcessValue(theOperand);
			}
			public object Visit(BetweenOperator theOperator) {
				// Both bounds are converted against the tested expression, so they reach the query
				// in its storage form.
				return new BetweenOperator(owner.ProcessNested(theOperator.TestExpression), owner.ProcessNested(theOperator.BeginExpression, theOperator.TestExpression), owner.ProcessNested(theOperator.EndExpression, theOperator.TestExpression));
			}
			public object Visit(BinaryOperator theOperator) {
				// This relies on the comparison operators coming first in BinaryOperatorType, up
				// to GreaterOrEqual. Only for those are the two sides converted against each
				// other; arithmetic and other operators get no converter.
				bool comparison = theOperator.OperatorType <= BinaryOperatorType.GreaterOrEqual;
				return new BinaryOperator(owner.ProcessNested(theOperator.LeftOperand, comparison ? theOperator.RightOperand : null), owner.ProcessNested(theOperator.RightOperand, comparison ? theOperator.LeftOperand : null), theOperator.OperatorType);
			}
			public object Visit(UnaryOperator theOperator) {
				return new UnaryOperator(theOperator.OperatorType, owner.ProcessNested(theOperator.Operand));
			}
			public object Visit(InOperator theOperator) {
				return new InOperator(owner.ProcessNested(theOperator.LeftOperand), owner.ProcessNested(theOperator.Operands, theOperator.LeftOperand));
			}
			public object Visit(GroupOperator theOperator) {
				// Group and function operands have no counterpart, so no converter applies to
				// their values.
				return GroupOperator.Combine(theOperator.OperatorType, owner.ProcessNested(theOperator.Operands, null));
			}
			public object Visit(FunctionOperator theOperator) {
				return new FunctionOperator(theOperator.OperatorType, owner.ProcessNested(theOperator.Operands, null));
			}
		}
	}
	/// <summary>
	/// Pairs a resolved member with the join node whose alias qualifies its column, as returned by
	/// GetPropertyNode.
	/// </summary>
	public class PropertyAlias {
		JoinNode node;
		XPMemberInfo member;
		ArrayList subMembers;
		public PropertyAlias(JoinNode node, XPMemberInfo member, ArrayList subMembers) {
			this.node = node;
			this.member = member;
			this.subMembers = subMembers;
		}
		public string MappingField { get { return member.MappingField; } }
		public JoinNode Node { get { return node; } }
		/// <summary>
		/// Filled by GetMembers, which gives one record for the member's own mapping column.
		/// </summary>
		public IEnumerable SubMembers { get { return subMembers; } }
	}
	public class MemberRecord {
		XPMemberInfo member;
		string mappingField;
		public MemberRecord(XPMemberInfo member, string mappingField) {
			this.member = member;
			this.mappingField = mappingField;
		}
		public XPMemberInfo Member { get { return member; } }
		public string MappingField { get { return mappingField; } }
	}
}
