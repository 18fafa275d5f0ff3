/*
 * Declares a subset of Excel's Range COM interface: areas, row, column, cell count, rows, offset
 * and resize. Each member is called through IDispatch by its DispId.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices; 
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// Range
	/// </summary>
	[ComImport, Guid("00020846-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier] 
	public interface Range : IEnumerable
	{
		[DispId(568)] Areas Areas { [DispId(568)] [return:MarshalAs(UnmanagedType.Interface)] get; }
		[DispId(240)] Int32 Column { [DispId(240)] get; }
		[DispId(118)] Int32 Count { [DispId(118)] get; }
		/// <summary>
		/// The indexer named Offset maps to DispId 254, so range[1, 0] gives the range moved one
		/// row down.
		/// </summary>
		[IndexerName("Offset"), DispId(254)] Microsoft.Office.Interop.Excel.Range this[[In, Optional, MarshalAs(UnmanagedType.Struct)] Object RowOffset, [In, Optional, MarshalAs(UnmanagedType.Struct)] Object ColumnOffset] { [DispId(254)] [return:MarshalAs(UnmanagedType.Interface)] get; }
		/// <summary>
		/// Resize takes arguments, which a C# property cannot, so it appears here as the getter
		/// method get_Resize.
		/// </summary>
		[SpecialName, DispId(256)] [return:MarshalAs(UnmanagedType.Interface)] Microsoft.Office.Interop.Excel.Range get_Resize([In, Optional, MarshalAs(UnmanagedType.Struct)] Object RowSize, [In, Optional, MarshalAs(UnmanagedType.Struct)] Object ColumnSize); 
		[DispId(257)] Int32 Row { [DispId(257)] get; }
		[DispId(258)] Microsoft.Office.Interop.Excel.Range Rows { [DispId(258)] [return:MarshalAs(UnmanagedType.Interface)] get; }
	}
}
