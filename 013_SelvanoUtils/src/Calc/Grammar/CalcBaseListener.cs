using System;
using System.Diagnostics;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using DFA = Antlr4.Runtime.Dfa.DFA;
using ErrorNodeImpl = Antlr4.Runtime.Tree.ErrorNodeImpl;

namespace Selvano.Utils.Calc.Grammar
{
	/// <summary>
	/// This class provides an empty implementation of <see cref="ICalcListener"/>,
	/// which can be extended to create a listener which only needs to handle a subset
	/// of the available methods.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.1")]
	[System.Diagnostics.DebuggerNonUserCode]
	[System.CLSCompliant(false)]
	public class CalcBaseListener : ICalcListener
	{
		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.program"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterProgram([NotNull] CalcParser.ProgramContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.program"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitProgram([NotNull] CalcParser.ProgramContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.sourceElement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterSourceElement([NotNull] CalcParser.SourceElementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.sourceElement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitSourceElement([NotNull] CalcParser.SourceElementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.statement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterStatement([NotNull] CalcParser.StatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.statement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitStatement([NotNull] CalcParser.StatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.block"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterBlock([NotNull] CalcParser.BlockContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.block"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitBlock([NotNull] CalcParser.BlockContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.statementList"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterStatementList([NotNull] CalcParser.StatementListContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.statementList"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitStatementList([NotNull] CalcParser.StatementListContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.variableStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterVariableStatement([NotNull] CalcParser.VariableStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.variableStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitVariableStatement([NotNull] CalcParser.VariableStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.variableDeclaration"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterVariableDeclaration([NotNull] CalcParser.VariableDeclarationContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.variableDeclaration"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitVariableDeclaration([NotNull] CalcParser.VariableDeclarationContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.functionDeclaration"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterFunctionDeclaration([NotNull] CalcParser.FunctionDeclarationContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.functionDeclaration"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitFunctionDeclaration([NotNull] CalcParser.FunctionDeclarationContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.formalParameterList"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterFormalParameterList([NotNull] CalcParser.FormalParameterListContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.formalParameterList"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitFormalParameterList([NotNull] CalcParser.FormalParameterListContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.formalParameterArg"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterFormalParameterArg([NotNull] CalcParser.FormalParameterArgContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.formalParameterArg"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitFormalParameterArg([NotNull] CalcParser.FormalParameterArgContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.functionBody"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterFunctionBody([NotNull] CalcParser.FunctionBodyContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.functionBody"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitFunctionBody([NotNull] CalcParser.FunctionBodyContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.sourceElements"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterSourceElements([NotNull] CalcParser.SourceElementsContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.sourceElements"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitSourceElements([NotNull] CalcParser.SourceElementsContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.returnStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterReturnStatement([NotNull] CalcParser.ReturnStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.returnStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitReturnStatement([NotNull] CalcParser.ReturnStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.ifStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterIfStatement([NotNull] CalcParser.IfStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.ifStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitIfStatement([NotNull] CalcParser.IfStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.iterationStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterIterationStatement([NotNull] CalcParser.IterationStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.iterationStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitIterationStatement([NotNull] CalcParser.IterationStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.continueStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterContinueStatement([NotNull] CalcParser.ContinueStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.continueStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitContinueStatement([NotNull] CalcParser.ContinueStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.breakStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterBreakStatement([NotNull] CalcParser.BreakStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.breakStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitBreakStatement([NotNull] CalcParser.BreakStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.switchStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterSwitchStatement([NotNull] CalcParser.SwitchStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.switchStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitSwitchStatement([NotNull] CalcParser.SwitchStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.caseClauses"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterCaseClauses([NotNull] CalcParser.CaseClausesContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.caseClauses"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitCaseClauses([NotNull] CalcParser.CaseClausesContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.caseClause"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterCaseClause([NotNull] CalcParser.CaseClauseContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.caseClause"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitCaseClause([NotNull] CalcParser.CaseClauseContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.defaultClause"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterDefaultClause([NotNull] CalcParser.DefaultClauseContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.defaultClause"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitDefaultClause([NotNull] CalcParser.DefaultClauseContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.tryStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterTryStatement([NotNull] CalcParser.TryStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.tryStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitTryStatement([NotNull] CalcParser.TryStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.catchClause"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterCatchClause([NotNull] CalcParser.CatchClauseContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.catchClause"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitCatchClause([NotNull] CalcParser.CatchClauseContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.finallyProduction"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterFinallyProduction([NotNull] CalcParser.FinallyProductionContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.finallyProduction"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitFinallyProduction([NotNull] CalcParser.FinallyProductionContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.throwStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterThrowStatement([NotNull] CalcParser.ThrowStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.throwStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitThrowStatement([NotNull] CalcParser.ThrowStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.emptyStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterEmptyStatement([NotNull] CalcParser.EmptyStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.emptyStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitEmptyStatement([NotNull] CalcParser.EmptyStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.expressionStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterExpressionStatement([NotNull] CalcParser.ExpressionStatementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.expressionStatement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitExpressionStatement([NotNull] CalcParser.ExpressionStatementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.expressionSequenceInParentheses"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterExpressionSequenceInParentheses([NotNull] CalcParser.ExpressionSequenceInParenthesesContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.expressionSequenceInParentheses"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitExpressionSequenceInParentheses([NotNull] CalcParser.ExpressionSequenceInParenthesesContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.expressionSequence"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterExpressionSequence([NotNull] CalcParser.ExpressionSequenceContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.expressionSequence"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitExpressionSequence([NotNull] CalcParser.ExpressionSequenceContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.arrayLiteral"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterArrayLiteral([NotNull] CalcParser.ArrayLiteralContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.arrayLiteral"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitArrayLiteral([NotNull] CalcParser.ArrayLiteralContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.elementList"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterElementList([NotNull] CalcParser.ElementListContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.elementList"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitElementList([NotNull] CalcParser.ElementListContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.arrayElement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterArrayElement([NotNull] CalcParser.ArrayElementContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.arrayElement"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitArrayElement([NotNull] CalcParser.ArrayElementContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.arguments"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterArguments([NotNull] CalcParser.ArgumentsContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.arguments"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitArguments([NotNull] CalcParser.ArgumentsContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.argument"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterArgument([NotNull] CalcParser.ArgumentContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.argument"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitArgument([NotNull] CalcParser.ArgumentContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.expressionBlock"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterExpressionBlock([NotNull] CalcParser.ExpressionBlockContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.expressionBlock"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitExpressionBlock([NotNull] CalcParser.ExpressionBlockContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.singleExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterSingleExpression([NotNull] CalcParser.SingleExpressionContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.singleExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitSingleExpression([NotNull] CalcParser.SingleExpressionContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.assignmentLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterAssignmentLevel([NotNull] CalcParser.AssignmentLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.assignmentLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitAssignmentLevel([NotNull] CalcParser.AssignmentLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.coalesceLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterCoalesceLevel([NotNull] CalcParser.CoalesceLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.coalesceLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitCoalesceLevel([NotNull] CalcParser.CoalesceLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.orLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterOrLevel([NotNull] CalcParser.OrLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.orLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitOrLevel([NotNull] CalcParser.OrLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.andLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterAndLevel([NotNull] CalcParser.AndLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.andLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitAndLevel([NotNull] CalcParser.AndLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.bitOrLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterBitOrLevel([NotNull] CalcParser.BitOrLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.bitOrLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitBitOrLevel([NotNull] CalcParser.BitOrLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.bitXorLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterBitXorLevel([NotNull] CalcParser.BitXorLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.bitXorLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitBitXorLevel([NotNull] CalcParser.BitXorLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.bitAndLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterBitAndLevel([NotNull] CalcParser.BitAndLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.bitAndLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitBitAndLevel([NotNull] CalcParser.BitAndLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.equalityLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterEqualityLevel([NotNull] CalcParser.EqualityLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.equalityLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitEqualityLevel([NotNull] CalcParser.EqualityLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.relationalLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterRelationalLevel([NotNull] CalcParser.RelationalLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.relationalLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitRelationalLevel([NotNull] CalcParser.RelationalLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.shiftLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterShiftLevel([NotNull] CalcParser.ShiftLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.shiftLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitShiftLevel([NotNull] CalcParser.ShiftLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.addLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterAddLevel([NotNull] CalcParser.AddLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.addLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitAddLevel([NotNull] CalcParser.AddLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.multiplyLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterMultiplyLevel([NotNull] CalcParser.MultiplyLevelContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.multiplyLevel"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitMultiplyLevel([NotNull] CalcParser.MultiplyLevelContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.tighterExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterTighterExpression([NotNull] CalcParser.TighterExpressionContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.tighterExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitTighterExpression([NotNull] CalcParser.TighterExpressionContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.postfixExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterPostfixExpression([NotNull] CalcParser.PostfixExpressionContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.postfixExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitPostfixExpression([NotNull] CalcParser.PostfixExpressionContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.primaryExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterPrimaryExpression([NotNull] CalcParser.PrimaryExpressionContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.primaryExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitPrimaryExpression([NotNull] CalcParser.PrimaryExpressionContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.memberIndexExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterMemberIndexExpression([NotNull] CalcParser.MemberIndexExpressionContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.memberIndexExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitMemberIndexExpression([NotNull] CalcParser.MemberIndexExpressionContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.arrowFunctionParameters"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterArrowFunctionParameters([NotNull] CalcParser.ArrowFunctionParametersContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.arrowFunctionParameters"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitArrowFunctionParameters([NotNull] CalcParser.ArrowFunctionParametersContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.arrowFunctionBody"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterArrowFunctionBody([NotNull] CalcParser.ArrowFunctionBodyContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.arrowFunctionBody"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitArrowFunctionBody([NotNull] CalcParser.ArrowFunctionBodyContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.literal"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterLiteral([NotNull] CalcParser.LiteralContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.literal"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitLiteral([NotNull] CalcParser.LiteralContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.templateStringLiteral"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterTemplateStringLiteral([NotNull] CalcParser.TemplateStringLiteralContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.templateStringLiteral"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitTemplateStringLiteral([NotNull] CalcParser.TemplateStringLiteralContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.dictionaryLiteral"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterDictionaryLiteral([NotNull] CalcParser.DictionaryLiteralContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.dictionaryLiteral"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitDictionaryLiteral([NotNull] CalcParser.DictionaryLiteralContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.sqlExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterSqlExpression([NotNull] CalcParser.SqlExpressionContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.sqlExpression"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitSqlExpression([NotNull] CalcParser.SqlExpressionContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.expressionTuple"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterExpressionTuple([NotNull] CalcParser.ExpressionTupleContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.expressionTuple"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitExpressionTuple([NotNull] CalcParser.ExpressionTupleContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.assignable"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterAssignable([NotNull] CalcParser.AssignableContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.assignable"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitAssignable([NotNull] CalcParser.AssignableContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.identifierName"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterIdentifierName([NotNull] CalcParser.IdentifierNameContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.identifierName"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitIdentifierName([NotNull] CalcParser.IdentifierNameContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.reservedWord"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterReservedWord([NotNull] CalcParser.ReservedWordContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.reservedWord"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitReservedWord([NotNull] CalcParser.ReservedWordContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.keyword"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterKeyword([NotNull] CalcParser.KeywordContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.keyword"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitKeyword([NotNull] CalcParser.KeywordContext context)
		{
		}

		/// <summary>
		/// Enter a parse tree produced by <see cref="CalcParser.eos"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void EnterEos([NotNull] CalcParser.EosContext context)
		{
		}

		/// <summary>
		/// Exit a parse tree produced by <see cref="CalcParser.eos"/>.
		/// <para>The default implementation does nothing.</para>
		/// </summary>
		/// <param name="context">The parse tree.</param>
		public virtual void ExitEos([NotNull] CalcParser.EosContext context)
		{
		}

		/// <inheritdoc/>
		/// <para>The default implementation does nothing.</para>
		public virtual void EnterEveryRule([NotNull] ParserRuleContext context)
		{
		}

		/// <inheritdoc/>
		/// <para>The default implementation does nothing.</para>
		public virtual void ExitEveryRule([NotNull] ParserRuleContext context)
		{
		}

		/// <inheritdoc/>
		/// <para>The default implementation does nothing.</para>
		public virtual void VisitTerminal([NotNull] ITerminalNode node)
		{
		}

		/// <inheritdoc/>
		/// <para>The default implementation does nothing.</para>
		public virtual void VisitErrorNode([NotNull] IErrorNode node)
		{
		}
	}
}
