/*
 * Describes an expression-based selection as a root, a list of SelectionExpression filters and
 * named string variables, and converts it to and from JSON with Newtonsoft.Json.
 * SingleSelectionConfiguration is the settable form, built from any IExpressionFilterConfiguration
 * or parsed from text.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
#pragma warning disable CS1591
namespace Selvano.Utils.Calc
{
	public interface IExpressionFilterConfiguration
	{
		string Root
		{ get; }
		List<SelectionExpression> Expressions
		{ get; }
		Dictionary<string, string> Variables
		{ get; }

		public string ToJsonString() => JsonConvert.SerializeObject(this);
	}

	public class SingleSelectionConfiguration
	{
		public string Root
		{ get; set; }
		public System.Collections.Generic.List<SelectionExpression> Expressions
		{ get; set; }
		public Dictionary<string, string> Variables
		{ get; set; }
		public object[] AdditionalInfo
		{ get; set; }
		public SingleSelectionConfiguration()
		{
		}
		/// <summary>
		/// Shares the same list and dictionary references instead of copying them, and leaves
		/// AdditionalInfo null.
		/// </summary>
		public SingleSelectionConfiguration(IExpressionFilterConfiguration copyFrom)
		{
			this.Root = copyFrom.Root;
			this.Expressions = copyFrom.Expressions;
			this.Variables = copyFrom.Variables;
		}
		/// <summary>
		/// Throws instead of returning null when the JSON deserializes to nothing, such as the
		/// literal null.
		/// </summary>
		public static SingleSelectionConfiguration Parse(string jsonString) => 
			JsonConvert.DeserializeObject<SingleSelectionConfiguration>(jsonString) ?? 
			throw UnsupportedOperation.Make("Configuration needs to be defined for expression based selection");
		public string ToJsonString() => JsonConvert.SerializeObject(this);
	}
}
#pragma warning restore CA1822
#pragma warning restore CS3005
#pragma warning restore CA1050
