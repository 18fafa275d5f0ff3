/*
 * Enumerates column data types, from any and string through numeric, temporal and key kinds.
 */
using System;
namespace Selvano.Utils
{
	public enum ColumnDataType
	{
		Any,
		String,
		Boolean,
		Integer,
		Float,
		DateTime,
		Duration,
		ShortString,
		Variant,
		DateTimeOffset,
		Undefined,
		AutoDetect,
		Bool,
		Decimal,
		NonDecimalNumeric,
		StringAsKey,
		Text,
		Timestamp,
		Unknown,
	}
}
