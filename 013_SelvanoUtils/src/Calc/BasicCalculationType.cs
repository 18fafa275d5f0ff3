/*
 * Calculation types that create context objects, and an event argument that carries an optional
 * result. The abstract base exposes a constructor hook and derives the context type and its name
 * from a virtual accessor, which throws unless a subclass overrides it. The built-in variant
 * stores a type and a factory delegate given at construction.
 */
using Newtonsoft.Json;
using System;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{
	public class ParameterArgs: EventArgs
	{
		private object _result;
		public object Result
		{
			get { return _result; }
			set
			{
				_result = value;
				// Setting Result, even to null, marks HasResult, so consumers can tell an explicit
				// null result from no result.
				HasResult = true;
			}
		}

		public bool HasResult { get; set; }
	}

	public abstract class CalculationType
	{
		public abstract BaseContext Constructor(BaseContext parent);

		public Type ContextType => GetContextType();
		/// <summary>
		/// TypeName reads ContextType on each access, so on a class that does not override
		/// GetContextType it throws as well.
		/// </summary>
		public string TypeName => ContextType.Name;

		protected virtual Type GetContextType()
		{
			throw UnsupportedOperation.Make("Unable to get context type for object of built-in type");
		}


		public virtual Type GetContextTypeForObject(object obj)
		{
			throw UnsupportedOperation.Make("Unable to get context type for object of built-in type");
		}
	}



	/// <summary>
	/// Used for type that is built-in or defined in C# (using class derived from BaseContext)
	/// </summary>
	public class BuiltInCalculationType : CalculationType
	{
		private Func<CalculationType, BaseContext, BaseContext> _constructor;
		private Type _type;

		public BuiltInCalculationType(Type t, Func<CalculationType, BaseContext, BaseContext> constructorFunc)
		{
			_type = t;
			_constructor = constructorFunc;
		}

		protected override Type GetContextType()
		{
			return _type;
		}

		public override BaseContext Constructor(BaseContext parent)
		{
			// The factory receives this instance along with the parent, so the created context can
			// refer back to its calculation type.
			return _constructor(this, parent);
		}
	}
}
