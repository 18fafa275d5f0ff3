using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Compiled syntax tree together with the optimizer's windowing flag; shared by cache entries
	/// and expression copies.
	/// </summary>
	public class ParsedExpression
	{
		public LogicalExpression Root;

		/// <summary>
		/// When expression root is optimized or is otherwise fit for windowing at level
		/// if interactively called expression, this is marked as true.
		/// </summary>
		public bool EventWindowOptimized;

		public ParsedExpression(LogicalExpression root)
		{
			Root = root;
		}

		public override string ToString() => Root?.ToString() ?? "";
	}
}
