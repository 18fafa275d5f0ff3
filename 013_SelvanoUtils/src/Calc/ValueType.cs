/*
 * Enumerates value kinds: single, dynamic, pivot, or first root object.
 */
namespace Selvano.Utils.Calc
{
	public enum ValueType
	{
		Single,
		Dynamic,
		Pivot,
		FirstRootObject
	}
}
