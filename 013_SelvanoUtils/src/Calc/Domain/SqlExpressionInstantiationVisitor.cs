/*
 * Replaces variable references and blocks in a SQL expression tree with values evaluated through a
 * BaseContext. Instantiate visits the result of MakeCopy and returns the visitor's NewExpression
 * when set, else that visited copy.
 */
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain;

public class SqlExpressionInstantiationVisitor : TreeModifyingRecursingVisitor
{
	private readonly BaseContext _evaluationContext;

	public static SqlExpression Instantiate(BaseContext context, SqlExpression expr)
	{
		var visitor = new SqlExpressionInstantiationVisitor(context);

		var exprCopy = (SqlExpression)expr.MakeCopy();
		visitor.Visit(exprCopy);

		return (SqlExpression)(object)visitor.NewExpression ?? exprCopy;
	}

	private SqlExpressionInstantiationVisitor(BaseContext evaluationContext)
	{
		_evaluationContext = evaluationContext;
	}

	public override void Visit(Function expr)
	{
		// Only a one-argument call named variable is replaced: its argument is evaluated and
		// lowercased to get the name; other functions go to base.Visit.
		if (expr.Identifier.Name == "variable" && expr.Expressions.Length == 1)
		{
			var nameExpr = expr.Expressions[0];

			var paramName = (System.Convert.ToString(_evaluationContext.EvaluateChildExpression(nameExpr), CultureInfo.InvariantCulture))?.ToLower();
			if (!_evaluationContext.GetVariable(paramName, out var value))
			{
				throw new CalculationException($"Unable to find variable named {paramName}", ExceptionCodes.CalculationException);
			}

			// A SqlExpression value is spliced in as an expression list of its statements; any
			// other value becomes a ValueExpression.
			if (value is SqlExpression sqlExpr)
			{
				NewExpression = new ExpressionList(null, true, false, false, sqlExpr.Statements.ToList());
			} else
			{
				NewExpression = new ValueExpression(value, true);
			}		
		} else
		{
			base.Visit(expr);
		}
	}

	public override void Visit(Block expr)
	{
		// Evaluate block
		var innerContext = _evaluationContext.CreateChildContextForParallelExecution(_evaluationContext.Root);
		// Blocks never reach base.Visit, so the whole block is evaluated in a child context built
		// from the root.
		var result = innerContext.EvaluateChildExpression(expr);

		if (result is SqlExpression sqlExpr)
		{
			NewExpression = new ExpressionList(null, true, false, false, sqlExpr.Statements.ToList());
		}
		else
		{
			NewExpression = new ValueExpression(result, true);
		}
	}
}
