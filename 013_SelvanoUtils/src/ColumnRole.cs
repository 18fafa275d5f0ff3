/*
 * Enumerates the roles a column can take, such as case id, event type and timestamp.
 */
using System;

namespace Selvano.Utils
{
	public enum ColumnRole
	{
		CaseId,
		EventType,
		TimeStamp,
		Attribute,
		Activity,
		Case,
		Event,
		None,
		Timestamp,
	}
}
