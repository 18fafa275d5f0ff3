/*
 * Caps string length at 440 characters unless given another limit, reporting violations as a
 * JSON-shaped message naming the property and the maximum.
 */
using System.ComponentModel.DataAnnotations;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public class LimitedLengthStringAttribute : StringLengthAttribute
{
	public LimitedLengthStringAttribute(int maxLength = 440) : base(maxLength)
	{
		this.ErrorMessage = "{{\"Type\": \"MaxLength\", \"Property\": \"{0}\", \"MaxLength\": {1}}}";
	}
}
