/*
 * Late-bound COM dispatch interface with one Create method, called by dispatch id 6, that takes a
 * connection string and returns a variant.
 */
namespace DevExpress.Xpo.DB.Helpers.ADOXChunk {
	using System;
	using System.Runtime.InteropServices;
	[ComImport, TypeLibType(TypeLibTypeFlags.FLicensed), Guid("00000603-0000-0010-8000-00AA006D2EA4"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface CatalogInt {
		[return: MarshalAs (UnmanagedType.Struct)]
		[DispId(6)]
		object Create([In] string connectString);
	}
}
