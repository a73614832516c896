/*
 * Declares option sets for optimistic locking, GUID generation, inheritance mapping, when
 * persistent criteria are evaluated, which members persist by default, and sort direction.
 */
using DevExpress.Data.Filtering;
using Microsoft.Win32;
namespace DevExpress.Xpo {
    public enum LockingOption {
        None,
        Optimistic
    }
	public enum GuidGenerationMode {
		FrameworkDefault,
		UuidCreateSequential
	}
	public enum OptimisticLockingReadBehavior {
		Default,
		Ignore,
		ReloadObject,
		Mixed,
		ThrowException
	}
	public enum MapInheritanceType {
		ParentTable,
		OwnTable
	}
	public enum PersistentCriteriaEvaluationBehavior {
		BeforeTransaction,
		InTransaction
	}
	public enum DefaultMembersPersistence {
		Default,
		OnlyDeclaredAsPersistent
	}
    public enum SortingDirection {
        /// <summary>
        /// As the first member, None is the zero default.
        /// </summary>
        None,
        Ascending,
        Descending
    }
}
