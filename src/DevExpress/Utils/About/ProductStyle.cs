/*
 * Declares product lifecycle stages and a set of product-kind flags whose values overlap, so
 * several members share bits.
 */
namespace DevExpress.Utils.About {
	enum ProductInfoStage {
		Beta,
		Trial,
		Registered
	};

	[System.Flags]
	enum ProductKind : long {
		Default = 0L,
		/// <summary>
		/// 0x83 contains the bits of XtraEditors (0x02) and XtraNavBar (0x80), so a bitwise test
		/// for either also matches XtraGrid.
		/// </summary>
		XtraGrid = 0x00000083L,
		XtraEditors = 0x00000002L,
		XtraBars = 0x00000086L,
		XtraPrintingSystem = 0x00000008L,
		XtraReports = 0x00000018L,
		XtraTreeList = 0x00000022L,
		XtraVGrid = 0x00000042L,
		XtraNavBar = 0x00000080L,
		XtraPivotGrid = 0x00000102L + 0x00000008L,
		XtraScheduler = 0x00000200L + 0x00000002L,
		XtraCharts = 0x00000400L + 0x00000008L + 0x00000002L,
		XtraLayout = 0x00000800L + 0x00000002L,
		XPO = 0x00008000L,
		ASPxGrid = 65536L,
		ASPxNavSuite = 131072L,
		WinSubscription = 0x00000FFFL,
		/// <summary>
		/// The summed members share no bits, so their sum equals their bitwise OR.
		/// </summary>
		Subscription = WinSubscription + ASPxGrid + ASPxNavSuite + XPO
	}

}
