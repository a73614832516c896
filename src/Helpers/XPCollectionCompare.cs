/*
 * Builds a chain of comparers that sorts collection items by several properties, and finds where
 * an item belongs in a sorted list. Each sort column becomes one comparer that reads its property
 * from both items and flips the sign when the direction is not ascending. On a tie it passes the
 * original items to the next comparer, and the chain ends in an identity check. GetPos uses such a
 * comparer for a binary search over a list already sorted by it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using DevExpress.Xpo.DB;
using DevExpress.Data.Filtering.Exceptions;

namespace DevExpress.Xpo.Helpers {
	public class XPCollectionCompare {
		abstract class BaseComparer : IComparer {
			PropertyDescriptor pd;
			IComparer next;
			SortingDirection dir;
			public BaseComparer(PropertyDescriptor pd, IComparer next, SortingDirection dir) {
				this.pd = pd;
				this.next = next;
				this.dir = dir;
			}
			protected abstract int Compare(object a, object b);
			int IComparer.Compare(object a, object b) {
				int res = Compare(pd.GetValue(a), pd.GetValue(b));
				if(res == 0) {
					// The next column resolves a tie with its own direction; the sign flip below
					// applies only to this column's result.
					return next.Compare(a, b);
				} else {
					if(dir != SortingDirection.Ascending)
						res = -res;
					return res;
				}
			}
		}
		sealed class DefaultComparer : BaseComparer {
			public DefaultComparer(PropertyDescriptor pd, IComparer next, SortingDirection dir)
				: base(pd, next, dir) {
			}
			protected override int Compare(object a, object b) {
				return Comparer.Default.Compare(a, b);
			}
		}
		sealed class HashComparer : BaseComparer {
			public HashComparer(PropertyDescriptor pd, IComparer next, SortingDirection dir)
				: base(pd, next, dir) {
			}
			protected override int Compare(object a, object b) {
				// Values that are not IComparable are ordered by hash code. Comparer.Default
				// places null before any value.
				return Comparer.Default.Compare(a == null ? null : (object)a.GetHashCode(), b == null ? null : (object)b.GetHashCode());
			}
		}
		sealed class StringInSensitiveComparer : BaseComparer {
			CompareInfo info;
			public StringInSensitiveComparer(PropertyDescriptor pd, IComparer next, SortingDirection dir)
				: base(pd, next, dir) {
				info = CultureInfo.CurrentCulture.CompareInfo;
			}
			protected override int Compare(object a, object b) {
				return info.Compare((string)a, (string)b, CompareOptions.IgnoreCase);
			}
		}
		sealed class StringComparer : BaseComparer {
			CompareInfo info;
			public StringComparer(PropertyDescriptor pd, IComparer next, SortingDirection dir)
				: base(pd, next, dir) {
				info = CultureInfo.CurrentCulture.CompareInfo;
			}
			protected override int Compare(object a, object b) {
				return info.Compare((string)a, (string)b, CompareOptions.None);
			}
		}
		class ThisComparer : IComparer {
			public int Compare(object a, object b) {
				if(object.ReferenceEquals(a, b)) return 0;
				// Distinct items with equal keys on every column compare as 1, so the chain
				// reports 0 only for the same object.
				return 1;
			}
		}
		public static IComparer CreateComparer(SortingCollection sortColumns, bool caseSensitive, PropertyDescriptorCollection props) {
			IComparer res = new ThisComparer();
			// Columns are walked from last to first, so the first column ends up outermost and is
			// compared first.
			for(int q = sortColumns.Count; --q >= 0; ) {
				SortProperty sp = sortColumns[q];
				PropertyDescriptor pd = props.Find(sp.PropertyName, false);
				if(pd == null)
					throw new InvalidPropertyPathException(Res.GetString("MetaData_IncorrectPath", "//todo", sp.PropertyName));
				if(typeof(string) == pd.PropertyType) {
					if(!caseSensitive) {
						res = new StringInSensitiveComparer(pd, res, sp.Direction);
					} else {
						res = new StringComparer(pd, res, sp.Direction);
					}
				} else if(!typeof(IComparable).IsAssignableFrom(pd.PropertyType)) {
					res = new HashComparer(pd, res, sp.Direction);
				} else {
					res = new DefaultComparer(pd, res, sp.Direction);
				}
			}
			return res;
		}
		public static int GetPos(IComparer cmp, object obj, IList objects) {
			int size = objects.Count;
			int pos=0;
			// Lower-bound search that returns the first position whose item does not compare below
			// obj. For [1,3,5,7,9] and 6: size 5 checks index 2 (5 is below 6, so pos becomes 3),
			// then index 4 (9), then index 3 (7), which gives 3. Equal keys fall through to the
			// identity check and return 1, so obj is placed before existing items that share its
			// key.
			while (size > 0) {
				int half = (size & 1);
				size >>= 1;
				if (cmp.Compare(objects[pos + size], obj) < 0) {
					pos += size + half;
				}
			}
			return pos;
		}
	}
}
