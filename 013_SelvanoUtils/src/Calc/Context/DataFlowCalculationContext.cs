/*
 * Exposes a DataFlow to the expression engine by registering four properties and four functions
 * with the shared function library, each delegate fetching the flow by casting the context's Root.
 * The properties read column metadata, role mappings with their keys turned into strings, and the
 * completion and error state. The functions collect results with optional parameters, append data
 * frames, and mark the flow complete or failed. Append, Complete and Fail return the same flow, so
 * an expression can chain further calls on the result. Create wraps a parent context, and
 * GetCloneConstantFunction copies flow constants through MakeCopy.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Properties;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
    public class DataFlowCalculationContext : BaseContext, IMutableConstant
    {
		public static void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterProperties<DataFlowCalculationContext>(new BuiltInProperty[]
			{
				Property("ColumnTypes", delegate(BaseContext context)
				{
					DataFlow dataFlow = GetDataFlow(context);
					ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnTypes = dataFlow.ColumnTypes;
					// A flow with no column types yields null here, not an empty array.
					if (columnTypes == null)
					{
						return null;
					}
					// Each column becomes a dictionary with case-insensitive keys. A null
					// configuration gives a DataType that is the string of the type's default
					// value and a null DataTypeInDataSource. PrimaryKey is true only when the
					// column name is listed in the flow's PrimaryKey.
					return (from col in columnTypes
					select new ConcurrentDictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
					{
						["Name"] = col.Key,
						["DataType"] = (col.Value?.TypeInPa).GetValueOrDefault().ToString(),
						["DataTypeInDataSource"] = col.Value?.TypeInDataSource,
						["PrimaryKey"] = dataFlow.PrimaryKey.Contains(col.Key)
					}).ToArray();
				}, null, FunctionDefinition.FlagsType.None),
				Property("ColumnMappings", (BaseContext context) => new ConcurrentDictionary<string, object>(from item in GetDataFlow(context).ColumnRoleMappings
				select new KeyValuePair<string, object>(item.Key.ToString(), item.Value)), null, FunctionDefinition.FlagsType.None),
				Property("IsCompleted", (BaseContext context) => GetDataFlow(context).IsCompleted, null, FunctionDefinition.FlagsType.None),
				Property("HasError", (BaseContext context) => GetDataFlow(context).HasError, null, FunctionDefinition.FlagsType.None)
			});
			FunctionLibrary.Instance.RegisterFunctions<DataFlowCalculationContext>(new BuiltInFunction[]
			{
				Function("Collect", new List<FunctionDefinition.ParameterDefinition>
				{
					new FunctionDefinition.ParameterDefinition("parameters", false, false, null)
				}, delegate(BaseContext context, FunctionArgs args)
				{
					DataFlow thisArg = GetDataFlow(context);
					// The parameters argument is optional. When it is omitted, Collect receives an
					// empty dictionary instead of null.
					Dictionary<string, string> parameters = (args.Parameters.Length != 0) ? Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[0], null), true) : new Dictionary<string, string>();
					return thisArg.Collect(parameters);
				}, FunctionDefinition.FlagsType.None),
				Function("Append", new List<FunctionDefinition.ParameterDefinition>
				{
					new FunctionDefinition.ParameterDefinition("dataFrame", true, false, null)
				}, delegate(BaseContext context, FunctionArgs args)
				{
					DataFlow thisArg = GetDataFlow(context);
					// The as cast turns null or any value that is not an IDataFrame into null,
					// which the check below rejects.
					IDataFrame dataFrame = context.EvaluateChildExpression(args.Parameters[0], null) as IDataFrame;
					if (dataFrame == null)
					{
						throw new CalculationException("DataFlow.Append can only be used to append IDataFrame objects", ExceptionCodes.CalculationException, null);
					}
					thisArg.Add(dataFrame);
					// Returning the flow itself, not the appended frame, keeps chained calls
					// working on the same flow.
					return thisArg;
				}, FunctionDefinition.FlagsType.None),
				Function("Complete", new List<FunctionDefinition.ParameterDefinition>(), delegate(BaseContext context, FunctionArgs _)
				{
					DataFlow thisArg = GetDataFlow(context);
					thisArg.Complete();
					return thisArg;
				}, FunctionDefinition.FlagsType.None),
				Function("Fail", new List<FunctionDefinition.ParameterDefinition>
				{
					new FunctionDefinition.ParameterDefinition("error", true, false, null)
				}, delegate(BaseContext context, FunctionArgs args)
				{
					DataFlow thisArg = GetDataFlow(context);
					// Null and any value that is not a string both fail here, so only a text
					// message can reach Fail.
					string text = context.EvaluateChildExpression(args.Parameters[0], null) as string;
					if (text == null)
					{
						throw UnsupportedOperation.Make("Only string type errors are supported by DataFlow.Fail", "Unsupported operation.", ExceptionCodes.None, null);
					}
					thisArg.Fail(text);
					return thisArg;
				}, FunctionDefinition.FlagsType.None)
			});
		}

		public DataFlowCalculationContext(BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent)
        {
            return new DataFlowCalculationContext(parent);
        }

		public static Func<object, object> GetCloneConstantFunction()
		{
			// MakeCopy is applied to the constant passed in, which must be a DataFlow or the cast
			// throws.
			return (object obj) => ((DataFlow)obj).MakeCopy();
		}

		internal static DataFlow GetDataFlow(BaseContext context)
		{
			// The cast is unchecked, so a root that is not a DataFlow throws InvalidCastException.
			return (DataFlow)context.Root;
		}
	}
}
