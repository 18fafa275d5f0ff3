/*
 * Parses calculator expressions with the ANTLR runtime and builds Domain expression nodes as it
 * goes, storing each finished node in the rule context's result field. singleExpression does most
 * of the work. It reads one prefix form: a literal, a name, an assignment, a unary operator, a
 * parenthesised sequence, a block or an anonymous function. It then loops, making the expression
 * so far the left side of each postfix or binary operator whose precedence level is at least the
 * level the caller passed in. anonymousFunction, arrowFunctionParameters and arrowFunctionBody
 * build function definitions and call back into singleExpression for expression bodies, and
 * memberIndexExpression adds a bracketed lookup to a parsed expression. Each rule reports and
 * recovers from recognition errors itself and returns its context whether or not an error was
 * recorded on it.
 */
using System.Collections.Generic;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Grammar {
    public partial class CalcParser : Antlr4.Runtime.Parser {

	/// <summary>
	/// Precedence-climbing parse of a left-recursive rule, where _p is the lowest operator level
	/// this call may absorb. A call with 0 accepts any operator, and each right operand is parsed
	/// one level above its operator, so operators of equal level stop there and group to the left.
	/// Example: a - b - c at level 0 parses a, sees Minus (level 16 ≥ 0) and parses the right side
	/// at 17. That inner call stops before the second Minus because 16 &lt; 17, giving (a - b), and
	/// the loop then adds c, giving ((a - b) - c).
	/// </summary>
	private SingleExpressionContext singleExpression(int _p) {
		// The parent context and state are kept so every loop iteration can create its new context
		// under the same parent, and so the finally block can restore _ctx to this parent.
		Antlr4.Runtime.ParserRuleContext _parentctx = _ctx;
		int _parentState = State;
		SingleExpressionContext _localctx = new SingleExpressionContext(_ctx, _parentState);
		// _prevctx holds the expression built so far; each loop iteration turns it into the child
		// (lhs, condition, mie or expr) of a new context.
		SingleExpressionContext _prevctx = _localctx;
		int _startState = 48;
		// EnterRecursionRule pushes _p onto the precedence stack that each Precpred call below
		// compares against. State 48 is reused by every PushNewRecursionContext in the loop.
		EnterRecursionRule(_localctx, 48, RULE_singleExpression, _p);
		int _la;
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
				State = 344;
				_errHandler.Sync(this);
				// Decision 19 picks the prefix form. AdaptivePredict may look several tokens
				// ahead, which is how an arrow function that starts with an Identifier or LParen
				// is told apart from a plain property, an assignment or a parenthesised sequence.
				switch ( Interpreter.AdaptivePredict(_input, 19, _ctx) ) {
				case 1:
					{
					State = 307; ((SingleExpressionContext)_localctx)._anonymousFunction = anonymousFunction();
					((SingleExpressionContext)_localctx).result =  ((SingleExpressionContext)_localctx)._anonymousFunction.result;
					}
					break;
				case 2:
					{
					// Unary plus builds no node, and the operand's result is returned as is. The
					// operand is parsed at level 21, so only member access, calls and indexing
					// (levels 22 to 24) bind into it.
					State = 310; Match(Plus);
					State = 311; ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(21);
					((SingleExpressionContext)_localctx).result =  ((SingleExpressionContext)_localctx)._singleExpression.result;
					}
					break;
				case 3:
					{
					// Negation parses its operand at 20. So -a * b groups as (-a) * b, because
					// multiplication's level 17 is below 20, while -a.b becomes -(a.b), because
					// member access at 22 passes.
					State = 314; Match(Minus);
					State = 315; ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(20);
					((SingleExpressionContext)_localctx).result =  new Domain.UnaryExpression(this.Context, Domain.UnaryExpressionType.Negate, ((SingleExpressionContext)_localctx)._singleExpression.result);
					}
					break;
				case 4:
					{
					// BitNot works like negation one level lower: its operand at 19 still takes
					// member access, calls and indexing but no binary operator.
					State = 318; Match(BitNot);
					State = 319; ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(19);
					((SingleExpressionContext)_localctx).result =  new Domain.UnaryExpression(this.Context, Domain.UnaryExpressionType.BitwiseNot, ((SingleExpressionContext)_localctx)._singleExpression.result);
					}
					break;
				case 5:
					{
					// Not parses its operand at 18, so a following Multiply (level 17) applies to
					// the negated value rather than being negated.
					State = 322; Match(Not);
					State = 323; ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(18);
					((SingleExpressionContext)_localctx).result =  new Domain.UnaryExpression(this.Context, Domain.UnaryExpressionType.Not, ((SingleExpressionContext)_localctx)._singleExpression.result);
					}
					break;
				case 6:
					{
					// Assignment is only recognised with a bare Identifier on the left. Its right
					// side is parsed at level 5, below every loop operator, so it takes in a whole
					// conditional or binary expression. Because that call can itself start with
					// another assignment, a = b = c assigns c to b first and then the result to a.
					State = 326; ((SingleExpressionContext)_localctx).lvalue = Match(Identifier);
					State = 327; Match(Assign);
					State = 328; ((SingleExpressionContext)_localctx).rvalue = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(5);
					((SingleExpressionContext)_localctx).result =  new Domain.AssignmentExpression(this.Context, new Domain.Identifier(this.Context, (((SingleExpressionContext)_localctx).lvalue!=null?((SingleExpressionContext)_localctx).lvalue.Text:null)), ((SingleExpressionContext)_localctx).rvalue.result, false);
					}
					break;
				case 7:
					{
					// A lone Identifier becomes a Property node; prediction has already chosen
					// this case over the assignment and arrow-function forms that also begin with
					// an Identifier.
					State = 331; ((SingleExpressionContext)_localctx)._Identifier = Match(Identifier);
					((SingleExpressionContext)_localctx).result =  new Domain.Property(this.Context, (((SingleExpressionContext)_localctx)._Identifier!=null?((SingleExpressionContext)_localctx)._Identifier.Text:null));
					}
					break;
				case 8:
					{
					State = 333; ((SingleExpressionContext)_localctx)._literal = literal();
					((SingleExpressionContext)_localctx).result =  ((SingleExpressionContext)_localctx)._literal.result;
					}
					break;
				case 9:
					{
					// Parentheses add no node of their own. The inner sequence's result is
					// returned directly, so grouping only changes the shape of the tree.
					State = 336; Match(LParen);
					State = 337; ((SingleExpressionContext)_localctx)._expressionSequenceInParentheses = expressionSequenceInParentheses();
					State = 338; Match(RParen);
					((SingleExpressionContext)_localctx).result =  ((SingleExpressionContext)_localctx)._expressionSequenceInParentheses.result;
					}
					break;
				case 10:
					{
					State = 341; ((SingleExpressionContext)_localctx)._block = block();
					((SingleExpressionContext)_localctx).result =  ((SingleExpressionContext)_localctx)._block.result;
					}
					break;
				}
				// Sets the stop token to the last token the prefix form consumed, before any
				// operator extends the expression.
				_ctx.stop = _input.Lt(-1);
				State = 477;
				_errHandler.Sync(this);
				// Decision 29 yields 1 while another operator or postfix form can extend the
				// expression and 2 when it cannot; INVALID_ALT_NUMBER also ends the loop.
				_alt = Interpreter.AdaptivePredict(_input, 29, _ctx);
				while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.INVALID_ALT_NUMBER ) {
					if ( _alt==1 ) {
						// Listeners receive the exit event for the context being closed before
						// that context becomes the child of the next one.
						if ( _parseListeners!=null ) TriggerExitRuleEvent();
						_prevctx = _localctx;
						{
						State = 475;
						_errHandler.Sync(this);
						// Decision 28 chooses one of 15 continuation forms. Each form first checks
						// with Precpred that its level is at least the _p this call was entered
						// with, and throws FailedPredicateException otherwise.
						switch ( Interpreter.AdaptivePredict(_input, 28, _ctx) ) {
						case 1:
							{
							// Each new context hangs under the original parent with the previous
							// expression as its left child. PushNewRecursionContext makes it the
							// current context, so the right operand parsed next nests under it.
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 346;
							if (!(Precpred(_ctx, 22))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 22)");
							// isNullable records an optional QUESTION before the accessor, and
							// contextChainType records which accessor token follows. Unknown
							// survives only if the switch throws.
							Domain.ContextChainType contextChainType = Domain.ContextChainType.Unknown; bool isNullable = false;
							State = 350;
							_errHandler.Sync(this);
							_la = _input.La(1);
							if (_la==QUESTION) {
								{
								State = 348; Match(QUESTION);
								isNullable = true;
								}
							}

							State = 356;
							_errHandler.Sync(this);
							// The literal token types 20 and 18 are the DOT and NullCoalescing
							// tokens matched below; any other token raises NoViableAltException.
							switch (_input.La(1)) {
							case 20:
								{
								State = 352; Match(DOT);
								contextChainType = Domain.ContextChainType.Normal;
								}
								break;
							case 18:
								{
								State = 354; Match(NullCoalescing);
								contextChainType = Domain.ContextChainType.StoreContext;
								}
								break;
							default:
								throw new Antlr4.Runtime.NoViableAltException(this);
							}
							// The right side is parsed at 23, so it still takes calls and indexing
							// but not another member access. a.b.c therefore builds a.b first and
							// then .c. SetContext links the right node to the left one, and the
							// left node stays the result: a.b(x) returns a's node with the call
							// b(x) attached.
							State = 358; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(23);
							((SingleExpressionContext)_localctx).rhs.result.SetContext(((SingleExpressionContext)_localctx).lhs.result, contextChainType, isNullable); ((SingleExpressionContext)_localctx).result = ((SingleExpressionContext)_localctx).lhs.result;
							}
							break;
						case 2:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 361;
							// Multiplicative operators sit at level 17, and their right operand is
							// parsed at 18 so chains group to the left.
							if (!(Precpred(_ctx, 17))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 17)");
							// Unknown is only a placeholder; each accepted token overwrites it,
							// and any other token throws before the node is built.
							Domain.BinaryExpressionType binaryExpressionType = Domain.BinaryExpressionType.Unknown;
							State = 369;
							_errHandler.Sync(this);
							switch (_input.La(1)) {
							case Multiply:
								{
								State = 363; Match(Multiply);
								binaryExpressionType = Domain.BinaryExpressionType.Times;
								}
								break;
							case Divide:
								{
								State = 365; Match(Divide);
								binaryExpressionType = Domain.BinaryExpressionType.Div;
								}
								break;
							case Modulus:
								{
								State = 367; Match(Modulus);
								binaryExpressionType = Domain.BinaryExpressionType.Modulo;
								}
								break;
							default:
								throw new Antlr4.Runtime.NoViableAltException(this);
							}
							State = 371; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(18);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, binaryExpressionType, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 3:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 374;
							// Additive level 16: 1 + 2 * 3 becomes 1 + (2 * 3), because the right
							// operand, parsed at 17, still accepts multiplication at 17.
							if (!(Precpred(_ctx, 16))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 16)");
							Domain.BinaryExpressionType binaryExpressionType = Domain.BinaryExpressionType.Unknown;
							State = 380;
							_errHandler.Sync(this);
							switch (_input.La(1)) {
							case Plus:
								{
								State = 376; Match(Plus);
								binaryExpressionType = Domain.BinaryExpressionType.Plus;
								}
								break;
							case Minus:
								{
								State = 378; Match(Minus);
								binaryExpressionType = Domain.BinaryExpressionType.Minus;
								}
								break;
							default:
								throw new Antlr4.Runtime.NoViableAltException(this);
							}
							State = 382; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(17);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, binaryExpressionType, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 4:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 385;
							// Shifts at level 15 bind looser than addition, so a + b shifted by c
							// shifts the sum.
							if (!(Precpred(_ctx, 15))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 15)");
							Domain.BinaryExpressionType binaryExpressionType = Domain.BinaryExpressionType.Unknown;
							State = 391;
							_errHandler.Sync(this);
							switch (_input.La(1)) {
							case LeftShiftArithmetic:
								{
								State = 387; Match(LeftShiftArithmetic);
								binaryExpressionType = Domain.BinaryExpressionType.LeftShift;
								}
								break;
							case RightShiftArithmetic:
								{
								State = 389; Match(RightShiftArithmetic);
								binaryExpressionType = Domain.BinaryExpressionType.RightShift;
								}
								break;
							default:
								throw new Antlr4.Runtime.NoViableAltException(this);
							}
							State = 393; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(16);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, binaryExpressionType, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 5:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 396;
							// Relational level 14, left-associative: a < b < c compares the
							// Boolean node of a < b with c.
							if (!(Precpred(_ctx, 14))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 14)");
							
										Domain.BinaryExpressionType binaryExpressionType = Domain.BinaryExpressionType.Unknown;
									
							State = 406;
							_errHandler.Sync(this);
							switch (_input.La(1)) {
							case LT:
								{
								State = 398; Match(LT);
								 binaryExpressionType = Domain.BinaryExpressionType.Lesser; 
								}
								break;
							case MoreThan:
								{
								State = 400; Match(MoreThan);
								 binaryExpressionType = Domain.BinaryExpressionType.Greater; 
								}
								break;
							case LessThanEquals:
								{
								State = 402; Match(LessThanEquals);
								 binaryExpressionType = Domain.BinaryExpressionType.LesserOrEqual; 
								}
								break;
							case GreaterThanEquals:
								{
								State = 404; Match(GreaterThanEquals);
								 binaryExpressionType = Domain.BinaryExpressionType.GreaterOrEqual; 
								}
								break;
							default:
								throw new Antlr4.Runtime.NoViableAltException(this);
							}
							State = 408; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(15);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, binaryExpressionType, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 6:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 411;
							// Equality at level 13 binds looser than comparison, so a == b < c
							// becomes a == (b < c).
							if (!(Precpred(_ctx, 13))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 13)");
							
										Domain.BinaryExpressionType binaryExpressionType = Domain.BinaryExpressionType.Unknown;
									
							State = 417;
							_errHandler.Sync(this);
							switch (_input.La(1)) {
							case Equals_:
								{
								State = 413; Match(Equals_);
								 binaryExpressionType = Domain.BinaryExpressionType.Equal; 
								}
								break;
							case NotEquals:
								{
								State = 415; Match(NotEquals);
								 binaryExpressionType = Domain.BinaryExpressionType.NotEqual; 
								}
								break;
							default:
								throw new Antlr4.Runtime.NoViableAltException(this);
							}
							State = 419; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(14);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, binaryExpressionType, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 7:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 422;
							// Levels 12 down to 8 are BitAnd, BitXOr, BitOr, And and Or. Each uses
							// one token and a fixed BinaryExpressionType, and its right operand
							// one level up, so BitAnd binds tighter than BitOr and And tighter
							// than Or.
							if (!(Precpred(_ctx, 12))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 12)");
							State = 423; Match(BitAnd);
							State = 424; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(13);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, Domain.BinaryExpressionType.BitwiseAnd, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 8:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 427;
							if (!(Precpred(_ctx, 11))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 11)");
							State = 428; Match(BitXOr);
							State = 429; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(12);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, Domain.BinaryExpressionType.BitwiseXOr, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 9:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 432;
							if (!(Precpred(_ctx, 10))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 10)");
							State = 433; Match(BitOr);
							State = 434; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(11);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, Domain.BinaryExpressionType.BitwiseOr, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 10:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 437;
							if (!(Precpred(_ctx, 9))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 9)");
							State = 438; Match(And);
							State = 439; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(10);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, Domain.BinaryExpressionType.And, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 11:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 442;
							if (!(Precpred(_ctx, 8))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 8)");
							State = 443; Match(Or);
							State = 444; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(9);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, Domain.BinaryExpressionType.Or, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 12:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.lhs = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 447;
							// NullCoalesce at level 7 binds looser than every logical and
							// arithmetic operator. With its right side at 8, a chain of three
							// operands groups as the first two combined, then the third.
							if (!(Precpred(_ctx, 7))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 7)");
							State = 448; Match(NullCoalesce);
							State = 449; ((SingleExpressionContext)_localctx).rhs = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(8);
							((SingleExpressionContext)_localctx).result = new Domain.BinaryExpression(this.Context, Domain.BinaryExpressionType.NullCoalescing, ((SingleExpressionContext)_localctx).lhs.result, ((SingleExpressionContext)_localctx).rhs.result);
							}
							break;
						case 13:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							// The condition is the expression built so far, so a condition such as
							// a Or b is taken whole, since Or at 8 was absorbed before this
							// level-6 form is reached.
							_localctx.condition = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 452;
							if (!(Precpred(_ctx, 6))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 6)");
							State = 453; Match(QUESTION);
							// The true branch is parsed at level 0, so any expression, including
							// an assignment or another conditional, can sit between QUESTION and
							// the separator.
							State = 454; ((SingleExpressionContext)_localctx).ifTrue = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(0);
							// The same NullCoalescing token that selects the StoreContext member
							// access separates the branches here.
							State = 455; Match(NullCoalescing);
							// The false branch is parsed at level 6, so a conditional after the
							// separator nests to the right: a ? b : c ? d : e groups as a ? b : (c
							// ? d : e).
							State = 456; ((SingleExpressionContext)_localctx).ifFalse = ((SingleExpressionContext)_localctx)._singleExpression = singleExpression(6);
							((SingleExpressionContext)_localctx).result = new Domain.TernaryExpression(this.Context, ((SingleExpressionContext)_localctx).condition.result, ((SingleExpressionContext)_localctx).ifTrue.result, ((SingleExpressionContext)_localctx).ifFalse.result);
							}
							break;
						case 14:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.mie = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 459;
							// Indexing at level 24 binds tightest of all forms.
							if (!(Precpred(_ctx, 24))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 24)");
							((SingleExpressionContext)_localctx).result = ((SingleExpressionContext)_localctx).mie.result;
							 // Indexing adds no new node. AddLookupExpression is called on the
							 // left expression's own node, which stays the result, so a[1][2] adds
							 // two lookups to a's node in order.
							 bool isNullable = false; 
							State = 464;
							_errHandler.Sync(this);
							_la = _input.La(1);
							if (_la==QUESTION) {
								{
								State = 462; Match(QUESTION);
								isNullable = true;
								}
							}

							State = 466; Match(LBRACK);
							State = 467; ((SingleExpressionContext)_localctx)._expressionSequence = expressionSequence();
							((SingleExpressionContext)_localctx).result.AddLookupExpression(this.Context, ((SingleExpressionContext)_localctx)._expressionSequence.result, isNullable); isNullable = false;
							State = 469; Match(RBRACK);
							}
							break;
						case 15:
							{
							_localctx = new SingleExpressionContext(_parentctx, _parentState);
							_localctx.expr = _prevctx;
							PushNewRecursionContext(_localctx, _startState, RULE_singleExpression);
							State = 471;
							// A call at level 23 wraps the callee expression and the argument
							// list, turned into an array, in a Function node. f(1)(2) yields a
							// Function whose callee is the Function for f(1).
							if (!(Precpred(_ctx, 23))) throw new Antlr4.Runtime.FailedPredicateException(this, "Precpred(_ctx, 23)");
							State = 472; ((SingleExpressionContext)_localctx)._arguments = arguments();
							((SingleExpressionContext)_localctx).result = new Domain.Function(this.Context, ((SingleExpressionContext)_localctx).expr.result, ((SingleExpressionContext)_localctx)._arguments.result.ToArray());
							}
							break;
						}
						} 
					}
					State = 479;
					_errHandler.Sync(this);
					// The next continuation is predicted again after every form, so postfix and
					// binary forms can alternate, as in a[0].b(1) * c.
					_alt = Interpreter.AdaptivePredict(_input, 29, _ctx);
				}
			}
		}
		catch (Antlr4.Runtime.RecognitionException re) {
			// The error is stored on the context current at the time of failure, then reported,
			// and the error strategy skips tokens to resynchronise; that context is still
			// returned.
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			// Runs on success and on error: pops this call's precedence level and walks _ctx back
			// to _parentctx through all the contexts the loop pushed.
			UnrollRecursionContexts(_parentctx);
		}
		// The returned context is the outermost one built, whose result holds the finished
		// expression.
		return _localctx;
	}

	/// <summary>
	/// Chooses by the next token alone. A Function token leads to a declaration. Identifier or
	/// LParen means arrow parameters, ARROW and a body, built into a FunctionDefinitionExpression
	/// with null as its second argument and true as its last. Any other token throws
	/// NoViableAltException, which the catch block reports.
	/// </summary>
	[RuleVersion(0)]
	public AnonymousFunctionContext anonymousFunction() {
		AnonymousFunctionContext _localctx = new AnonymousFunctionContext(_ctx, State);
		EnterRule(_localctx, 50, RULE_anonymousFunction);
		try {
			State = 488;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case Function:
				EnterOuterAlt(_localctx, 1);
				{
				State = 480; ((AnonymousFunctionContext)_localctx)._functionDeclaration = functionDeclaration();
				((AnonymousFunctionContext)_localctx).result =  ((AnonymousFunctionContext)_localctx)._functionDeclaration.result;
				}
				break;
			case LParen:
			case Identifier:
				EnterOuterAlt(_localctx, 2);
				{
				State = 483; ((AnonymousFunctionContext)_localctx)._arrowFunctionParameters = arrowFunctionParameters();
				State = 484; Match(ARROW);
				State = 485; ((AnonymousFunctionContext)_localctx)._arrowFunctionBody = arrowFunctionBody();
				((AnonymousFunctionContext)_localctx).result =  new Domain.FunctionDefinitionExpression(this.Context, null, ((AnonymousFunctionContext)_localctx)._arrowFunctionParameters.result, ((AnonymousFunctionContext)_localctx)._arrowFunctionBody.result, true);
				}
				break;
			default:
				throw new Antlr4.Runtime.NoViableAltException(this);
			}
		}
		catch (Antlr4.Runtime.RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// Parses a full expression at level 0, then an optional QUESTION and a bracketed sequence. The
	/// lookup is added to that expression's own node through AddLookupExpression, as the indexing
	/// form in singleExpression does, and that node is the result.
	/// </summary>
	[RuleVersion(0)]
	public MemberIndexExpressionContext memberIndexExpression() {
		MemberIndexExpressionContext _localctx = new MemberIndexExpressionContext(_ctx, State);
		EnterRule(_localctx, 52, RULE_memberIndexExpression);
		 bool isNullable = false; 
		int _la;
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 490; ((MemberIndexExpressionContext)_localctx)._singleExpression = singleExpression(0);
			((MemberIndexExpressionContext)_localctx).result =  ((MemberIndexExpressionContext)_localctx)._singleExpression.result;
			State = 494;
			_errHandler.Sync(this);
			_la = _input.La(1);
			if (_la==QUESTION) {
				{
				State = 492; Match(QUESTION);
				isNullable = true;
				}
			}

			State = 496; Match(LBRACK);
			State = 497; ((MemberIndexExpressionContext)_localctx)._expressionSequence = expressionSequence();
			((MemberIndexExpressionContext)_localctx).result.AddLookupExpression(this.Context, ((MemberIndexExpressionContext)_localctx)._expressionSequence.result, isNullable); isNullable = false;
			State = 499; Match(RBRACK);
			}
		}
		catch (Antlr4.Runtime.RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// The result starts as an empty list before parsing, so both () and a failed parse still leave
	/// a list. A bare Identifier gives a one-element list. The parenthesised form replaces the list
	/// with formalParameterList's result only when an Identifier follows LParen.
	/// </summary>
	[RuleVersion(0)]
	public ArrowFunctionParametersContext arrowFunctionParameters() {
		ArrowFunctionParametersContext _localctx = new ArrowFunctionParametersContext(_ctx, State);
		EnterRule(_localctx, 54, RULE_arrowFunctionParameters);
		 
				_localctx.result = new List<Domain.Identifier>();
			
		int _la;
		try {
			State = 510;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case Identifier:
				EnterOuterAlt(_localctx, 1);
				{
				State = 501; ((ArrowFunctionParametersContext)_localctx)._Identifier = Match(Identifier);
				_localctx.result.Add(new Domain.Identifier(this.Context, (((ArrowFunctionParametersContext)_localctx)._Identifier!=null?((ArrowFunctionParametersContext)_localctx)._Identifier.Text:null)));
				}
				break;
			case LParen:
				EnterOuterAlt(_localctx, 2);
				{
				State = 503; Match(LParen);
				State = 507;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==Identifier) {
					{
					State = 504; ((ArrowFunctionParametersContext)_localctx)._formalParameterList = formalParameterList();
					_localctx.result = ((ArrowFunctionParametersContext)_localctx)._formalParameterList.result;
					}
				}

				State = 509; Match(RParen);
				}
				break;
			default:
				throw new Antlr4.Runtime.NoViableAltException(this);
			}
		}
		catch (Antlr4.Runtime.RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// Decision 34 chooses between a single expression parsed at level 0 and a functionBody inside
	/// braces, and both store their result in the same field. Because singleExpression can itself
	/// start with a block, AdaptivePredict, not the next token alone, decides which form a leading
	/// LBRACE opens.
	/// </summary>
	[RuleVersion(0)]
	public ArrowFunctionBodyContext arrowFunctionBody() {
		ArrowFunctionBodyContext _localctx = new ArrowFunctionBodyContext(_ctx, State);
		EnterRule(_localctx, 56, RULE_arrowFunctionBody);
		try {
			State = 520;
			_errHandler.Sync(this);
			switch ( Interpreter.AdaptivePredict(_input, 34, _ctx) ) {
			case 1:
				EnterOuterAlt(_localctx, 1);
				{
				State = 512; ((ArrowFunctionBodyContext)_localctx)._singleExpression = singleExpression(0);
				_localctx.result = ((ArrowFunctionBodyContext)_localctx)._singleExpression.result;
				}
				break;
			case 2:
				EnterOuterAlt(_localctx, 2);
				{
				State = 515; Match(LBRACE);
				State = 516; ((ArrowFunctionBodyContext)_localctx)._functionBody = functionBody();
				State = 517; Match(RBRACE);
				_localctx.result = ((ArrowFunctionBodyContext)_localctx)._functionBody.result;
				}
				break;
			}
		}
		catch (Antlr4.Runtime.RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}
    }
}
