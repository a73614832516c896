/*
 * Rewrites a criteria tree so that members marked with PersistentAliasAttribute are replaced by
 * the criteria they alias, visiting each node and returning an ExpandedCriteriaHolder. Each
 * expander works against a stack of class infos: index 0 is the class names start from, and each
 * higher index is one "^." further out. It prepends its Prefix to every stored property it emits.
 * An alias is expanded by a fresh expander built for the alias's own class stack and prefix, so
 * recursion runs through the static GetExpandedCriteria overloads. Parts that cannot be expanded
 * become the Unknown sentinel, which AND-like groups drop and other nodes propagate.
 */
using System;
using System.Diagnostics;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
namespace DevExpress.Xpo.Helpers {
    /// <summary>
    /// Pairs an expanded criteria with a flag saying the server-side filter is partial and rows
    /// must still be checked in memory.
    /// </summary>
    public class ExpandedCriteriaHolder {
        public readonly CriteriaOperator ExpandedCriteria;
        public readonly bool RequiresPostProcessing;
        public ExpandedCriteriaHolder(CriteriaOperator expandedCriteria, bool requiresPostProcessing) {
            ExpandedCriteria = expandedCriteria;
            RequiresPostProcessing = requiresPostProcessing;
        }
        public bool IsUnknown { get { return ExpandedCriteria is UnknownCriteria; } }
        /// <summary>
        /// Shared sentinel for "nothing usable could be produced"; it always carries
        /// RequiresPostProcessing, so checks on that flag also catch it.
        /// </summary>
        public static readonly ExpandedCriteriaHolder Unknown = new ExpandedCriteriaHolder(new UnknownCriteria(), true);
    }
    /// <summary>
    /// Marker type that only identifies the Unknown sentinel through IsUnknown; visiting it throws,
    /// so it must never reach a visitor.
    /// </summary>
    class UnknownCriteria : CriteriaOperator {
        public override object Accept(ICriteriaVisitor visitor) { throw new InvalidOperationException("The method or operation is not implemented."); }
    }
    public class PersistentAliasesExpander : IClientCriteriaVisitor{
        public readonly XPClassInfo[] ClassInfos;
        public readonly string Prefix;
        /// <summary>
        /// Group type in which one unknown operand makes the whole group unknown. It is Or at the
        /// top level: dropping an OR operand would narrow the match and lose rows, while dropping
        /// an AND operand only widens it. NOT swaps the two.
        /// </summary>
        GroupOperatorType eleminatable = GroupOperatorType.Or;
        private PersistentAliasesExpander(XPClassInfo[] classInfos, string prefix) {
            ClassInfos = classInfos;
            Prefix = prefix;
        }
        /// <summary>
        /// Builds the class stack an alias is evaluated in, innermost first. For upLevel 0, a stack
        /// [X] and path A.B.C with the alias at 2, the result has 1-0+2 = 3 entries: B's type, A's
        /// type, then X. A "^." inside the alias therefore climbs back along the path.
        /// </summary>
        private XPClassInfo[] GetNestedClassInfos(int upLevel, MemberInfoCollection pPath, int aliasPosition) {
            XPClassInfo[] nested = new XPClassInfo[ClassInfos.Length - upLevel + aliasPosition];
            for(int i = 0; i < aliasPosition; i++) {
                XPMemberInfo m = pPath[aliasPosition - 1 - i];
                // Only reference and collection members can lead to a nested class; anything else
                // before the alias position throws.
                if(m.ReferenceType != null) nested[i] = m.ReferenceType;
                else if(m.IsCollection) nested[i] = m.CollectionElementType;
                else throw new InvalidOperationException("//TODO message: internal error");
            }
            for(int i = 0; i < ClassInfos.Length - upLevel; i++) {
                nested[aliasPosition + i] = ClassInfos[upLevel + i];
            }
            return nested;
        }
        /// <summary>
        /// Expands the alias at pPath[aliasPosition] in its own context, then re-attaches any
        /// members that follow it.
        /// </summary>
        private ExpandedCriteriaHolder AliasExpandCore(int upLevel, MemberInfoCollection pPath, int aliasPosition) {
            string prefix = Prefix;
            // The prefix mirrors the route to the alias's owner, e.g. Prefix "P.", upLevel 1 and
            // members A.B give "P.^.A.B.".
            for(int i = 0; i < upLevel; i++)
                prefix += "^.";
            for(int i = 0; i < aliasPosition; i++)
                prefix += pPath[i].Name + '.';
            XPClassInfo[] nested = GetNestedClassInfos(upLevel, pPath, aliasPosition);
            CriteriaOperator aliasCriteria = ((PersistentAliasAttribute)pPath[aliasPosition].GetAttributeInfo(typeof(PersistentAliasAttribute))).Criteria;
            ExpandedCriteriaHolder exp = GetExpandedCriteria(nested, prefix, aliasCriteria);
            string suffix = null;
            // Collects the members after the alias as ".D.E"; it stays null when the alias is the
            // last member.
            for(int i = aliasPosition + 1; i < pPath.Count; i++) {
                suffix += '.' + pPath[i].Name;
            }
            if(suffix == null) {
                return exp;
            } else {
                // A trailing member path cannot be applied to a partially expanded alias, so the
                // whole property becomes unknown.
                if(exp.RequiresPostProcessing) {
                    return ExpandedCriteriaHolder.Unknown;
                }
                // An alias followed by further members must expand to a single property; any other
                // expression makes this cast throw.
                OperandProperty opp = (OperandProperty)exp.ExpandedCriteria;
                // The joined path is expanded again because members after the alias may themselves
                // be aliases. The prefix is already inside opp.PropertyName, so none is passed.
                return GetExpandedCriteria(ClassInfos, new OperandProperty(opp.PropertyName + suffix));
            }
        }
        /// <summary>
        /// Counts leading "^." pairs, e.g. "^.^.Name" gives 2.
        /// </summary>
        private int GetUpLevels(string propertyName) {
            string path = propertyName;
            int upLevels = 0;
            while(path.StartsWith("^.")) {
                upLevels++;
                path = path.Substring(2);
            }
            return upLevels;
        }
        /// <summary>
        /// Walks the property path until it reaches the first member that is neither persistent nor
        /// a collection.
        /// </summary>
        public object Visit(OperandProperty theOperand) {
            string propertyName = theOperand.PropertyName;
            // An empty name expands to a null criteria, which Visit(AggregateOperand) reads as
            // "aggregate over the current context".
            if(propertyName == null || propertyName.Length == 0) return new ExpandedCriteriaHolder(null, false);
            int upLevels = GetUpLevels(propertyName);
            string nakedPropName = propertyName.Substring(upLevels * 2);
            // The path is resolved from the class the up-levels point at, so a name with more "^."
            // than the stack has entries throws.
            MemberInfoCollection pPath = new MemberInfoCollection(ClassInfos[upLevels], nakedPropName, true);
            for(int i = 0; i < pPath.Count; i++) {
                XPMemberInfo pInfo = pPath[i];
                if(pInfo.IsPersistent || pInfo.IsCollection) {
                    continue;
                }
                if(pInfo.IsAliased) {
                    return AliasExpandCore(upLevels, pPath, i);
                }
                // A non-persistent, non-aliased member has no stored form.
                return ExpandedCriteriaHolder.Unknown;
            }
            // Every member is stored, so only the prefix is added; the original name keeps its
            // "^." parts.
            return new ExpandedCriteriaHolder(new OperandProperty(Prefix + theOperand.PropertyName), false);
        }
        public object Visit(AggregateOperand theOperand) {
            ExpandedCriteriaHolder collection = Process(theOperand.CollectionProperty);
            if(collection.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            OperandProperty aggregatedProperty = (OperandProperty)collection.ExpandedCriteria;
            XPClassInfo[] nestedInfos;
            // A missing or empty collection property means the aggregate runs in the current class
            // stack.
            if(object.ReferenceEquals(aggregatedProperty, null) || aggregatedProperty.PropertyName == null || aggregatedProperty.PropertyName.Length == 0) {
                nestedInfos = ClassInfos;
            } else {
                // The path is resolved as written, without the prefix, which leads to this stack.
                int upLevels = GetUpLevels(theOperand.CollectionProperty.PropertyName);
                string nakedPropName = theOperand.CollectionProperty.PropertyName.Substring(upLevels * 2);
                MemberInfoCollection indirectCollectionInfoPath = new MemberInfoCollection(ClassInfos[upLevels], nakedPropName, true);
                // Passing Count as the alias position pushes every member of the path, so the
                // collection element type lands at index 0.
                nestedInfos = GetNestedClassInfos(upLevels, indirectCollectionInfoPath, indirectCollectionInfoPath.Count);
            }
            // The aggregated expression and the condition are written relative to the collection
            // element, so they are expanded with that stack and no prefix.
            ExpandedCriteriaHolder expandedAggregateExpression = GetExpandedCriteria(nestedInfos, theOperand.AggregatedExpression);
            if(expandedAggregateExpression.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            ExpandedCriteriaHolder expandedCondition = GetExpandedCriteria(nestedInfos, theOperand.Condition);
            if(expandedCondition.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            CriteriaOperator result = new AggregateOperand(aggregatedProperty, expandedAggregateExpression.ExpandedCriteria, theOperand.AggregateType, expandedCondition.ExpandedCriteria);
            return new ExpandedCriteriaHolder(result, false);
        }
        public object Visit(FunctionOperator theOperator) {
            // Operands are expanded one by one into a new operator; any operand that is not fully
            // expanded gives up on the whole function.
            FunctionOperator result = new FunctionOperator(theOperator.OperatorType, new CriteriaOperator[]{});
            foreach(CriteriaOperator op in theOperator.Operands) {
                ExpandedCriteriaHolder cop = Process(op);
                if(cop.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
                result.Operands.Add(cop.ExpandedCriteria);
            }
            return new ExpandedCriteriaHolder(result, false);
        }
        public object Visit(OperandValue theOperand) {
            return new ExpandedCriteriaHolder(new OperandValue(theOperand.Value), false);
        }
        public object Visit(GroupOperator theOperator) {
            CriteriaOperator result = null;
            bool requiresPostProcessing = false;
            foreach(CriteriaOperator op in theOperator.Operands) {
                ExpandedCriteriaHolder curOp = Process(op);
                if(curOp.RequiresPostProcessing) requiresPostProcessing = true;
                if(curOp.IsUnknown) {
                    // Where this group type may drop operands, the unknown operand is left out and
                    // requiresPostProcessing, already set above, makes the caller re-check in
                    // memory. For example, And(A, X) with X unknown gives A flagged for
                    // post-processing, while Or(A, X) is unknown.
                    if(theOperator.OperatorType != eleminatable) {
                        continue;
                    } else {
                        return ExpandedCriteriaHolder.Unknown;
                    }
                }
                result = GroupOperator.Combine(theOperator.OperatorType, result, curOp.ExpandedCriteria);
            }
            // Every operand was dropped, so there is no server filter left to return.
            if(requiresPostProcessing && object.ReferenceEquals(result, null)) {
                return ExpandedCriteriaHolder.Unknown;
            }
            return new ExpandedCriteriaHolder(result, requiresPostProcessing);
        }
        public object Visit(InOperator theOperator) {
            ExpandedCriteriaHolder leftExpanded = Process(theOperator.LeftOperand);
            if(leftExpanded.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            InOperator result = new InOperator(leftExpanded.ExpandedCriteria, new CriteriaOperator[]{});
            bool requiresPostProcessing = false;
            foreach(CriteriaOperator op in theOperator.Operands) {
                ExpandedCriteriaHolder curOp = Process(op);
                if(curOp.RequiresPostProcessing) {
                    // Outside a NOT, the IN list acts as an OR of equalities, so any operand that
                    // is not fully expanded makes the whole operator unknown; inside one it is left
                    // out, which only widens the match.
                    if(eleminatable == GroupOperatorType.Or) {
                        return ExpandedCriteriaHolder.Unknown;
                    } else {
                        requiresPostProcessing = true;
                        continue;
                    }
                }
                result.Operands.Add(curOp.ExpandedCriteria);
            }
            if(requiresPostProcessing && result.Operands.Count == 0) {
                return ExpandedCriteriaHolder.Unknown;
            }
            return new ExpandedCriteriaHolder(result, requiresPostProcessing);
        }
        public object Visit(UnaryOperator theOperator) {
            if(theOperator.OperatorType == UnaryOperatorType.Not) {
                // The flip applies only to the operand. The finally block restores the old value
                // on every return or throw, so sibling operands are not affected.
                GroupOperatorType selfEleminatable = eleminatable;
                try {
                    switch(eleminatable) {
                        case GroupOperatorType.And:
                            eleminatable = GroupOperatorType.Or;
                            break;
                        case GroupOperatorType.Or:
                            eleminatable = GroupOperatorType.And;
                            break;
                        default:
                            throw new InvalidOperationException();
                    }
                    ExpandedCriteriaHolder operand = Process(theOperator.Operand);
                    // Only a fully unknown operand is given up on; a partial result is negated and
                    // keeps its post-processing flag.
                    if(operand.IsUnknown) {
                        return ExpandedCriteriaHolder.Unknown;
                    }
                    CriteriaOperator result = new UnaryOperator(theOperator.OperatorType, operand.ExpandedCriteria);
                    return new ExpandedCriteriaHolder(result, operand.RequiresPostProcessing);
                }
                finally {
                    eleminatable = selfEleminatable;
                }
            } else {
                ExpandedCriteriaHolder operand = Process(theOperator.Operand);
                if(operand.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
                CriteriaOperator result = new UnaryOperator(theOperator.OperatorType, operand.ExpandedCriteria);
                return new ExpandedCriteriaHolder(result, false);
            }
        }
        public object Visit(BinaryOperator theOperator) {
            ExpandedCriteriaHolder left = Process(theOperator.LeftOperand);
            if(left.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            ExpandedCriteriaHolder right = Process(theOperator.RightOperand);
            if(right.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            BinaryOperator result = new BinaryOperator(left.ExpandedCriteria, right.ExpandedCriteria, theOperator.OperatorType);
            // An operand that expands to null, such as an empty property name, cannot form a
            // binary comparison.
            if(object.ReferenceEquals(result.LeftOperand, null))
                throw new ArgumentNullException("result.LeftOperand", Res.GetString("Generator_OneOfBinaryOperatorsOperandsIsNull"));
            if(object.ReferenceEquals(result.RightOperand, null))
                throw new ArgumentNullException("result.RightOperand", Res.GetString("Generator_OneOfBinaryOperatorsOperandsIsNull"));
            return new ExpandedCriteriaHolder(result, false);
        }
        public object Visit(BetweenOperator theOperator) {
            ExpandedCriteriaHolder test = Process(theOperator.TestExpression);
            if(test.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            ExpandedCriteriaHolder begin = Process(theOperator.BeginExpression);
            if(begin.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            ExpandedCriteriaHolder end = Process(theOperator.EndExpression);
            if(end.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
            CriteriaOperator result = new BetweenOperator(test.ExpandedCriteria, begin.ExpandedCriteria, end.ExpandedCriteria);
            return new ExpandedCriteriaHolder(result, false);
        }
        /// <summary>
        /// A null operand passes through as a null criteria, so optional parts such as an aggregate
        /// condition need no special case.
        /// </summary>
        private ExpandedCriteriaHolder Process(CriteriaOperator operand) {
            if(object.ReferenceEquals(operand, null)) {
                return new ExpandedCriteriaHolder(null, false);
            } else {
                return (ExpandedCriteriaHolder)operand.Accept(this);
            }
        }
        static private ExpandedCriteriaHolder GetExpandedCriteria(XPClassInfo[] classInfos, string prefix, CriteriaOperator aliasedCriteria) {
            // A new expander starts with eleminatable reset to Or, so a NOT around an alias does
            // not carry into the alias's own expansion.
            PersistentAliasesExpander exp = new PersistentAliasesExpander(classInfos, prefix);
            return exp.Process(aliasedCriteria);
        }
        static private ExpandedCriteriaHolder GetExpandedCriteria(XPClassInfo[] classInfos, CriteriaOperator aliasedCriteria) {
            return GetExpandedCriteria(classInfos, null, aliasedCriteria);
        }
        /// <summary>
        /// Entry point for one class with no prefix. An unknown result becomes a null criteria
        /// flagged for post-processing, meaning no server filter and a full in-memory check.
        /// </summary>
        static public ExpandedCriteriaHolder GetExpandedTopLevelCriteria(XPClassInfo classInfo, CriteriaOperator aliasedCriteria) {
            ExpandedCriteriaHolder result = GetExpandedCriteria(new XPClassInfo[1] { classInfo }, aliasedCriteria);
            if(result.IsUnknown) {
                return new ExpandedCriteriaHolder(null, true);
            }
            return result;
        }
    }
}
