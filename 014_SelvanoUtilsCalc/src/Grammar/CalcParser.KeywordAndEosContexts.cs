/*
 * Parse-tree context classes for the keyword and eos grammar rules of CalcParser. Each class
 * offers typed accessors for the tokens its rule can match and reports its rule index. Each
 * forwards tree-walker enter and exit events to an ICalcListener and routes Accept to the matching
 * ICalcVisitor method.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using DFA = Antlr4.Runtime.Dfa.DFA;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

namespace Selvano.Utils.Calc.Grammar {
public partial class CalcParser : Parser {
    public partial class KeywordContext : ParserRuleContext {
		/// <summary>
		/// GetToken with index 0 returns the first child token of that type, or null when the rule
		/// matched a different keyword.
		/// </summary>
		public Antlr4.Runtime.Tree.ITerminalNode Await() { return GetToken(CalcParser.Await, 0); }
		public Antlr4.Runtime.Tree.ITerminalNode From() { return GetToken(CalcParser.From, 0); }
		public Antlr4.Runtime.Tree.ITerminalNode As() { return GetToken(CalcParser.As, 0); }
        public KeywordContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_keyword; } }
		public override void EnterRule(Antlr4.Runtime.Tree.IParseTreeListener listener) {
			// A listener that is not an ICalcListener is ignored, so a generic walker passes
			// through without error.
			ICalcListener typedListener = listener as ICalcListener;
			if (typedListener != null) typedListener.EnterKeyword(this);
		}
		public override void ExitRule(Antlr4.Runtime.Tree.IParseTreeListener listener) {
			ICalcListener typedListener = listener as ICalcListener;
			if (typedListener != null) typedListener.ExitKeyword(this);
		}
		public override TResult Accept<TResult>(Antlr4.Runtime.Tree.IParseTreeVisitor<TResult> visitor) {
			// A visitor that lacks the Calc-specific interface falls back to visiting the children
			// generically.
			ICalcVisitor<TResult> typedVisitor = visitor as ICalcVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitKeyword(this);
			else return visitor.VisitChildren(this);
		}
	}

    public class EosContext : ParserRuleContext {
		/// <summary>
		/// Each accessor returns null when its token is absent, so callers test both to see which
		/// one matched.
		/// </summary>
		public Antlr4.Runtime.Tree.ITerminalNode SemiColon() { return GetToken(CalcParser.SemiColon, 0); }
		public Antlr4.Runtime.Tree.ITerminalNode Eof() { return GetToken(CalcParser.Eof, 0); }
        public EosContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		/// <summary>
		/// RULE_eos lets generic ANTLR code identify this node's rule without a type check.
		/// </summary>
		public override int RuleIndex { get { return RULE_eos; } }
		public override void EnterRule(Antlr4.Runtime.Tree.IParseTreeListener listener) {
			ICalcListener typedListener = listener as ICalcListener;
			if (typedListener != null) typedListener.EnterEos(this);
		}
		public override void ExitRule(Antlr4.Runtime.Tree.IParseTreeListener listener) {
			ICalcListener typedListener = listener as ICalcListener;
			if (typedListener != null) typedListener.ExitEos(this);
		}
		public override TResult Accept<TResult>(Antlr4.Runtime.Tree.IParseTreeVisitor<TResult> visitor) {
			ICalcVisitor<TResult> typedVisitor = visitor as ICalcVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitEos(this);
			else return visitor.VisitChildren(this);
		}
	}
}
}
