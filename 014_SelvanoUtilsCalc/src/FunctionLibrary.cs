/*
 * Process-wide registry of built-in functions and properties. Callers add lists with the Register
 * methods, then call OnAllFunctionsRegistered to build the lowercased-name lookups. The lookups
 * stay null until that call and do not reflect registrations made after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
	public class FunctionLibrary
	{
		private static FunctionLibrary _instance;

		public static FunctionLibrary Instance => _instance ?? (_instance = new FunctionLibrary());

		public List<BuiltInFunction> Functions { get; private set; } = new List<BuiltInFunction>();
		public List<BuiltInProperty> Properties { get; private set; } = new List<BuiltInProperty>();

		public void RegisterFunctions(IEnumerable<BuiltInFunction> functions)
		{
			Functions.AddRange(functions);
		}

		public void RegisterProperties(IEnumerable<BuiltInProperty> properties)
		{
			Properties.AddRange(properties);
		}
		/// <summary>
		/// Call when all functions have been registered
		/// </summary>
		public void OnAllFunctionsRegistered()
		{
			// Reversing first puts later-registered entries ahead in each name's group, so when
			// two functions share a lowercased name, the later one comes first.
			NameToFunction = Functions.Reverse<BuiltInFunction>().ToLookup(key => key.Name.ToLower(), val => val);
			NameToProperty = Properties.Reverse<BuiltInProperty>().ToLookup(key => key.Name.ToLower(), val => val);
		}

		/// <summary>
		/// Lookup for names to functions
		/// </summary>
		public ILookup<string, BuiltInFunction> NameToFunction;
		/// <summary>
		/// Lookup for names to properties
		/// </summary>
		public ILookup<string, BuiltInProperty> NameToProperty;
	}
}
