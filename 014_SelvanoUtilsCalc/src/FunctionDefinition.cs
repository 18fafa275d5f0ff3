/*
 * Abstract base for callable functions, described by a name, a body Expression and parameter
 * definitions that may be optional, repeating or grouped under unnamed parents. The constructor
 * derives minimum and maximum argument counts from those definitions, CheckArgs tests a call
 * against them, and subclasses supply Evaluate. ParameterNames flattens the definitions into
 * display strings for GetParametersAsString and the write-only JSON converter.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
	[JsonConverter(typeof(FunctionDefinition.JsonConverter))]
	public abstract class FunctionDefinition
	{
		public class JsonConverter : Newtonsoft.Json.JsonConverter
		{
			/// <summary>
			/// Writes name, the flattened argument display names (with their ... and ? markers) and
			/// the body as the Expression's text form.
			/// </summary>
			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var f = (FunctionDefinition)value;
				writer.WriteStartObject();
				writer.WritePropertyName("name");
				writer.WriteValue(f.Name);
				writer.WritePropertyName("arguments");
				writer.WriteStartArray();
				foreach (var parameterName in f.ParameterNames)
				{
					writer.WriteValue(parameterName);
				}
				writer.WriteEndArray();
				writer.WritePropertyName("body");
				writer.WriteValue(f.Expression.ToString());
				writer.WriteEndObject();
			}

			public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue,
				JsonSerializer serializer)
			{
				throw new System.NotSupportedException("Reading function definitions from JSON is not supported");
			}

			public override bool CanConvert(System.Type objectType)
			{
				return objectType == typeof(JsonConverter);
			}

		}

		public class ParameterDefinition
		{
			public string Name;
			public bool IsMandatory;
			public bool CanRepeat;
			public IList<ParameterDefinition> ChildDefinitions;

			/// <summary>
			/// A repeating flag passes down to all descendants; names get a "..." prefix when
			/// repeating and a "?" suffix when optional. An unnamed repeating group with mandatory
			/// children x and y yields "...x" and "...y".
			/// </summary>
			public IEnumerable<string> GetParameterNames(bool inRepeatingContext=false)
			{
				inRepeatingContext |= CanRepeat;
				var list = new List<string>();
				if(!Name.IsEmpty())
					list.Add((inRepeatingContext ? "...":"") + Name+(IsMandatory?"":"?"));
				if(ChildDefinitions != null)
					list.AddRange(ChildDefinitions.SelectMany(child => child.GetParameterNames(inRepeatingContext)));
				return list;
			}

			public ParameterDefinition(string name, bool isMandatory = true, bool canRepeat = false, IList<ParameterDefinition> childDefinitions=null )
			{
				Name = name;
				IsMandatory = isMandatory;
				CanRepeat = canRepeat;
				ChildDefinitions = childDefinitions;
			}
		}


		/// <summary>
		/// Returns function name
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// RemoveLeafResult.Instance marks "no captured context"; any other value, null included,
		/// makes HasCapturedContext true.
		/// </summary>
		public object Root = RemoveLeafResult.Instance;

		/// <summary>
		/// Indicates if this definition captures context
		/// </summary>
		public bool HasCapturedContext { get { return Root != RemoveLeafResult.Instance; }}

		public IList<ParameterDefinition> Parameters;

		/// <summary>
		/// Returns parameter names
		/// </summary>
		public IList<string> ParameterNames
		{
			get
			{
				return Parameters.SelectMany(p => p.GetParameterNames()).ToList();
			}
		}

		protected FunctionDefinition(string name, IList<string> parameterNames) : this(name, parameterNames?.Select(n =>new ParameterDefinition(n,true) ).ToList())
		{
		}

		public Expression Expression;

		protected FunctionDefinition(string name, IList<ParameterDefinition> parameterDefinitions)
		{
			Name = name;
			Parameters = parameterDefinitions ?? new List<ParameterDefinition>();
			foreach (var parameter in Parameters)
			{
				// A named parameter counts as one argument; an unnamed one counts its direct
				// children, so a two-child group adds two.
				var count = !parameter.Name.IsEmpty() ? 1 : (parameter.ChildDefinitions?.Count ?? 0);
				if (parameter.IsMandatory)
					MinNumParameters += count;
				// Once a repeating parameter nulls the maximum, later ones no longer add to it.
				// Mandatory a plus optional b gives min 1, max 2.
				if (MaxNumParameters != null) 
					MaxNumParameters += count;
				if (parameter.CanRepeat) 
					MaxNumParameters = null;
			}
		}

		protected string GetParametersAsString()
		{
			return string.Join(",", ParameterNames);
		}
		/// <summary>
		/// Returns minimum number of parameters
		/// </summary>
		public int MinNumParameters;

		/// <summary>
		/// Returns maximum number of parameters or null, if unlimited
		/// </summary>
		public int? MaxNumParameters = 0;

		/// <summary>
		/// A null maximum means any count at or above MinNumParameters is accepted.
		/// </summary>
		protected bool CheckArgs(FunctionArgs args)
		{
			var numParameters = args.Parameters.Length;
			if (numParameters >= MinNumParameters)
			{
				if (MaxNumParameters != null)
					return numParameters <= MaxNumParameters;
				return true;
			}
			return false;
		}

		protected virtual string GetContextTypeName()
		{
			return "Base";
		}

		public string ContextTypeName => GetContextTypeName();

		/// <summary>
		/// Returns function result
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public abstract object Evaluate(BaseContext context, FunctionArgs args);
	}
}
