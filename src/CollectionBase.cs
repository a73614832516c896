/*
 * Declares the handler signature and stages for collection change notifications, and flags that
 * control whether bound collections allow new items and removal.
 */
using System;
using System.ComponentModel.Design.Serialization;
using DevExpress.Xpo.Metadata;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpo.Metadata.Helpers;
using DevExpress.Utils;
namespace DevExpress.Xpo {
    public delegate void XPCollectionChangedEventHandler(object sender, XPCollectionChangedEventArgs e);
    public enum XPCollectionChangedType : int {
        BeforeAdd,
        AfterAdd,
        BeforeRemove,
        AfterRemove
    }
	[Flags]
	public enum CollectionBindingBehavior {
		/// <summary>
		/// Zero, so it only means that no flag is set.
		/// </summary>
		AllowNone = 0,
		AllowNew = 0x1,
		AllowRemove = 0x2
	}
}
