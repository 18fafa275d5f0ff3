/*
 * Declares the enumerable part of Excel's Areas COM interface. DispId -4 is the COM enumerator
 * member, and the custom marshaler turns the COM enumerator into an IEnumerator so C# foreach can
 * walk the areas.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices; 
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// Areas
	/// </summary>
	[ComImport, Guid("00020860-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
	[DefaultMember("_Default")] 
	public interface Areas : IEnumerable
	{
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		IEnumerator GetEnumerator();
	}
}
