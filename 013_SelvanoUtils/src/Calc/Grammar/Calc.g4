// Grammar of the expression language. Each parser rule returns the Domain node it builds; the
// precedence levels run from assignmentLevel (loosest) down to primaryExpression (tightest).
grammar Calc;

@parser::members {
	static System.Globalization.NumberFormatInfo numberFormatInfo = new System.Globalization.NumberFormatInfo();

	/// <summary>
	/// True when a line terminator stands between the previous token and the current one, so a
	/// statement may end there without a semicolon.
	/// </summary>
	private bool LineTerminatorAhead() {
		int possibleIndexEosToken = CurrentToken.TokenIndex - 1;
		if (possibleIndexEosToken < 0) return false;
		IToken ahead = _input.Get(possibleIndexEosToken);
		if (ahead.Channel != Lexer.Hidden) return false;
		if (ahead.Type == LineTerminator) return true;
		if (ahead.Type == WhiteSpaces) {
			possibleIndexEosToken = CurrentToken.TokenIndex - 2;
			if (possibleIndexEosToken < 0) return false;
			ahead = _input.Get(possibleIndexEosToken);
		}
		return ahead.Type == LineTerminator || (ahead.Type == MultiLineComment && (ahead.Text.Contains("\r") || ahead.Text.Contains("\n")));
	}

	private bool NextTwoTokensAdjacent() {
		return _input.Lt(1).StopIndex + 1 == _input.Lt(2).StartIndex;
	}

	private bool IsCloseBrace() {
		return _input.La(1) == CloseBrace;
	}

	/// <summary>
	/// An expression statement may not start with '{' (that is a block) or 'function' (that is a
	/// function declaration).
	/// </summary>
	private bool NotOpenBraceAndNotFunction() {
		int nextTokenType = _input.La(1);
		return nextTokenType != OpenBrace && nextTokenType != Function;
	}

	/// <summary>
	/// Text of a quoted string literal (the token just matched) without its quotes, escapes resolved.
	/// </summary>
	private string extractString(string text) {
		return Functions.ExtractStringFromLiteral(text, true,
			escapeType => throw new ParseException(new FormatException($"Unsupported escape type '{escapeType}'."), _input.Lt(-1).Line, _input.Lt(-1).Column),
			() => throw new ParseException(new FormatException("String ends with invalid escape character"), _input.Lt(-1).Line, _input.Lt(-1).Column));
	}

	private static Domain.AssignmentExpression linkDeclarations(List<Domain.AssignmentExpression> declarations) {
		for (int i = 1; i < declarations.Count; i++) declarations[i - 1].Next = declarations[i];
		return declarations[0];
	}
}

program returns [Domain.LogicalExpression result]
	: sourceElements? EOF
	  { $result = $sourceElements.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true); }
	;

sourceElement returns [Domain.LogicalExpression result]
	: statement { $result = $statement.result; }
	;

statement returns [Domain.LogicalExpression result]
	: block { $result = $block.result; }
	| variableStatement { $result = $variableStatement.result; }
	| emptyStatement { $result = null; }
	| expressionStatement { $result = $expressionStatement.result; }
	| ifStatement { $result = $ifStatement.result; }
	| iterationStatement { $result = $iterationStatement.result; }
	| continueStatement { $result = $continueStatement.result; }
	| breakStatement { $result = $breakStatement.result; }
	| returnStatement { $result = $returnStatement.result; }
	| switchStatement { $result = $switchStatement.result; }
	| throwStatement { $result = $throwStatement.result; }
	| tryStatement { $result = $tryStatement.result; }
	| functionDeclaration { $result = $functionDeclaration.result; }
	;

block returns [Domain.Block result]
	: OpenBrace statementList? CloseBrace
	  { $result = new Domain.Block($ctx, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true), false); }
	;

statementList returns [Domain.ExpressionList result]
	: { $result = new Domain.ExpressionList($ctx, hasStatements: true); }
	  ( statement { if ($statement.result != null) $result.Add($statement.result); } )+
	;

variableStatement returns [Domain.AssignmentExpression result]
	locals [List<Domain.AssignmentExpression> declarations = new List<Domain.AssignmentExpression>()]
	: Let first=variableDeclaration { $declarations.Add($first.result); }
	  ( Comma next=variableDeclaration { $declarations.Add($next.result); } )* eos
	  { $result = linkDeclarations($declarations); }
	;

variableDeclaration returns [Domain.AssignmentExpression result]
	: assignable ( Assign singleExpression )?
	  { $result = new Domain.AssignmentExpression($ctx, $assignable.result, $singleExpression.ctx?.result, true); }
	;

functionDeclaration returns [Domain.FunctionDefinitionExpression result]
	: Function name=Identifier? OpenParen formalParameterList? CloseParen OpenBrace functionBody CloseBrace
	  { $result = new Domain.FunctionDefinitionExpression($ctx, $name != null ? new Domain.Identifier($ctx, $name.text) : null, $formalParameterList.ctx?.result ?? new List<Domain.Identifier>(), $functionBody.result, false); }
	;

formalParameterList returns [List<Domain.Identifier> result]
	: { $result = new List<Domain.Identifier>(); }
	  first=formalParameterArg { $result.Add($first.result); }
	  ( Comma next=formalParameterArg { $result.Add($next.result); } )*
	;

formalParameterArg returns [Domain.Identifier result]
	: assignable { $result = $assignable.result; }
	;

functionBody returns [Domain.ExpressionList result]
	: sourceElements?
	  { $result = $sourceElements.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true); }
	;

sourceElements returns [Domain.ExpressionList result]
	: { $result = new Domain.ExpressionList($ctx, hasStatements: true); }
	  ( sourceElement { if ($sourceElement.result != null) $result.Add($sourceElement.result); } )+
	;

returnStatement returns [Domain.ReturnStatement result]
	: Return ( {!this.LineTerminatorAhead()}? expressionSequence )? eos
	  { $result = new Domain.ReturnStatement($ctx, $expressionSequence.ctx?.result); }
	;

ifStatement returns [Domain.IfStatement result]
	: If OpenParen expressionSequence CloseParen ifTrue=statement ( Else ifFalse=statement )?
	  { $result = new Domain.IfStatement($ctx, $expressionSequence.result, $ifTrue.result, $ifFalse.ctx?.result); }
	;

iterationStatement returns [Domain.LogicalExpression result]
	locals [Domain.LogicalExpression init, List<Domain.AssignmentExpression> declarations = new List<Domain.AssignmentExpression>()]
	: While OpenParen expressionSequence CloseParen statement
	  { $result = new Domain.WhileStatement($ctx, $expressionSequence.result, $statement.result); }
	| For OpenParen
	  ( Let first=variableDeclaration { $declarations.Add($first.result); }
	    ( Comma next=variableDeclaration { $declarations.Add($next.result); } )*
	    { $init = linkDeclarations($declarations); }
	  | initExpr=expressionSequence { $init = $initExpr.result; }
	  )?
	  SemiColon condition=expressionSequence? SemiColon update=expressionSequence? CloseParen statement
	  { $result = new Domain.ForStatement($ctx, $init, $condition.ctx?.result, $update.ctx?.result, $statement.result); }
	;

continueStatement returns [Domain.ContinueStatement result]
	: Continue eos { $result = new Domain.ContinueStatement($ctx); }
	;

breakStatement returns [Domain.BreakStatement result]
	: Break eos { $result = new Domain.BreakStatement($ctx); }
	;

switchStatement returns [Domain.SwitchStatement result]
	locals [List<Domain.CaseClauseStatement> cases = new List<Domain.CaseClauseStatement>()]
	: Switch OpenParen expressionSequence CloseParen OpenBrace
	  ( before=caseClauses { $cases.AddRange($before.result); } )?
	  ( defaultClause ( after=caseClauses { $cases.AddRange($after.result); } )? )?
	  CloseBrace
	  { $result = new Domain.SwitchStatement($ctx, $expressionSequence.result, $cases, $defaultClause.ctx?.result); }
	;

caseClauses returns [List<Domain.CaseClauseStatement> result]
	: { $result = new List<Domain.CaseClauseStatement>(); }
	  ( caseClause { $result.Add($caseClause.result); } )+
	;

caseClause returns [Domain.CaseClauseStatement result]
	: Case expressionSequence Colon statementList?
	  { $result = new Domain.CaseClauseStatement($ctx, $expressionSequence.result, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true)); }
	;

defaultClause returns [Domain.DefaultStatement result]
	: Default Colon statementList?
	  { $result = new Domain.DefaultStatement($ctx, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true)); }
	;

tryStatement returns [Domain.TryStatement result]
	: Try OpenBrace statementList? CloseBrace
	  ( catchClause finallyProduction? | finallyProduction )
	  { $result = new Domain.TryStatement($ctx, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true), $catchClause.ctx?.result, $finallyProduction.ctx?.result); }
	;

catchClause returns [Domain.CatchClauseStatement result]
	: Catch ( OpenParen assignable CloseParen )? OpenBrace statementList? CloseBrace
	  { $result = new Domain.CatchClauseStatement($ctx, $assignable.ctx?.result, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true)); }
	;

finallyProduction returns [Domain.FinallyStatement result]
	: Finally OpenBrace statementList? CloseBrace
	  { $result = new Domain.FinallyStatement($ctx, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true)); }
	;

throwStatement returns [Domain.ThrowStatement result]
	: Throw ( {!this.LineTerminatorAhead()}? expressionSequence )? eos
	  { $result = new Domain.ThrowStatement($ctx, $expressionSequence.ctx?.result); }
	;

emptyStatement
	: SemiColon
	;

expressionStatement returns [Domain.LogicalExpression result]
	: {this.NotOpenBraceAndNotFunction()}? expressionSequence eos
	  { $result = $expressionSequence.result; if ($result != null) $result.SerializeWithSemicolon = $eos.ctx.SemiColon() != null; }
	;

// The contents of "( ... )"; the parentheses themselves are matched by the caller.
expressionSequenceInParentheses returns [Domain.ExpressionList result]
	: { $result = new Domain.ExpressionList($ctx, hasParentheses: true); }
	  first=singleExpression { $result.Add($first.result); }
	  ( Comma next=singleExpression { $result.Add($next.result); } )*
	;

// One expression stands for itself; several make an ExpressionList whose value is the last one.
expressionSequence returns [Domain.LogicalExpression result]
	locals [Domain.ExpressionList list]
	: first=singleExpression { $result = $first.result; }
	  ( Comma next=singleExpression
	    { if ($list == null) { $list = new Domain.ExpressionList($ctx); $list.Add($first.result); $result = $list; } $list.Add($next.result); }
	  )*
	;

arrayLiteral returns [Domain.ArrayExpression result]
	: OpenBracket { $result = new Domain.ArrayExpression($ctx); }
	  ( elementList { $result.Contents.AddRange($elementList.result); } )?
	  CloseBracket
	;

elementList returns [List<Domain.LogicalExpression> result]
	: { $result = new List<Domain.LogicalExpression>(); }
	  first=arrayElement { $result.Add($first.result); }
	  ( Comma next=arrayElement { $result.Add($next.result); } )*
	;

arrayElement returns [Domain.LogicalExpression result]
	: singleExpression { $result = $singleExpression.result; }
	;

arguments returns [List<Domain.LogicalExpression> result]
	: OpenParen { $result = new List<Domain.LogicalExpression>(); }
	  ( first=argument { $result.Add($first.result); }
	    ( Comma next=argument { $result.Add($next.result); } )*
	  )?
	  CloseParen
	;

argument returns [Domain.LogicalExpression result]
	: singleExpression { $result = $singleExpression.result; }
	;

// "#expr{ ... }": a statement block used as an expression.
expressionBlock returns [Domain.Block result]
	: '#expr{' statementList? CloseBrace
	  { $result = new Domain.Block($ctx, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true), true); }
	;

singleExpression returns [Domain.LogicalExpression result]
	: assignmentLevel { $result = $assignmentLevel.result; }
	;

// Arrow functions, assignment (right-associative, so x = y = 1 works) and the conditional, whose
// false branch nests to the right: a ? b : c ? d : e is a ? b : (c ? d : e).
assignmentLevel returns [Domain.LogicalExpression result]
	: arrowFunctionParameters ARROW arrowFunctionBody
	  { $result = new Domain.FunctionDefinitionExpression($ctx, null, $arrowFunctionParameters.result, $arrowFunctionBody.result, true); }
	| assignable Assign rvalue=assignmentLevel
	  { $result = new Domain.AssignmentExpression($ctx, $assignable.result, $rvalue.result, false); }
	| condition=coalesceLevel { $result = $condition.result; }
	  ( QuestionMark ifTrue=singleExpression Colon ifFalse=assignmentLevel
	    { $result = new Domain.TernaryExpression($ctx, $condition.result, $ifTrue.result, $ifFalse.result); }
	  )?
	;

// The binary levels are left-associative: a - b - c is (a - b) - c.
coalesceLevel returns [Domain.LogicalExpression result]
	: lhs=orLevel { $result = $lhs.result; }
	  ( NullCoalesce rhs=orLevel { $result = new Domain.BinaryExpression($ctx, Domain.BinaryExpressionType.NullCoalescing, $result, $rhs.result); } )*
	;

orLevel returns [Domain.LogicalExpression result]
	: lhs=andLevel { $result = $lhs.result; }
	  ( Or rhs=andLevel { $result = new Domain.BinaryExpression($ctx, Domain.BinaryExpressionType.Or, $result, $rhs.result); } )*
	;

andLevel returns [Domain.LogicalExpression result]
	: lhs=bitOrLevel { $result = $lhs.result; }
	  ( And rhs=bitOrLevel { $result = new Domain.BinaryExpression($ctx, Domain.BinaryExpressionType.And, $result, $rhs.result); } )*
	;

bitOrLevel returns [Domain.LogicalExpression result]
	: lhs=bitXorLevel { $result = $lhs.result; }
	  ( BitOr rhs=bitXorLevel { $result = new Domain.BinaryExpression($ctx, Domain.BinaryExpressionType.BitwiseOr, $result, $rhs.result); } )*
	;

bitXorLevel returns [Domain.LogicalExpression result]
	: lhs=bitAndLevel { $result = $lhs.result; }
	  ( BitXOr rhs=bitAndLevel { $result = new Domain.BinaryExpression($ctx, Domain.BinaryExpressionType.BitwiseXOr, $result, $rhs.result); } )*
	;

bitAndLevel returns [Domain.LogicalExpression result]
	: lhs=equalityLevel { $result = $lhs.result; }
	  ( BitAnd rhs=equalityLevel { $result = new Domain.BinaryExpression($ctx, Domain.BinaryExpressionType.BitwiseAnd, $result, $rhs.result); } )*
	;

equalityLevel returns [Domain.LogicalExpression result]
	locals [Domain.BinaryExpressionType binaryExpressionType]
	: lhs=relationalLevel { $result = $lhs.result; }
	  ( ( Equals_ { $binaryExpressionType = Domain.BinaryExpressionType.Equal; }
	    | NotEquals { $binaryExpressionType = Domain.BinaryExpressionType.NotEqual; }
	    )
	    rhs=relationalLevel { $result = new Domain.BinaryExpression($ctx, $binaryExpressionType, $result, $rhs.result); }
	  )*
	;

relationalLevel returns [Domain.LogicalExpression result]
	locals [Domain.BinaryExpressionType binaryExpressionType]
	: lhs=shiftLevel { $result = $lhs.result; }
	  ( ( LessThan { $binaryExpressionType = Domain.BinaryExpressionType.Lesser; }
	    | MoreThan { $binaryExpressionType = Domain.BinaryExpressionType.Greater; }
	    | LessThanEquals { $binaryExpressionType = Domain.BinaryExpressionType.LesserOrEqual; }
	    | GreaterThanEquals { $binaryExpressionType = Domain.BinaryExpressionType.GreaterOrEqual; }
	    )
	    rhs=shiftLevel { $result = new Domain.BinaryExpression($ctx, $binaryExpressionType, $result, $rhs.result); }
	  )*
	;

shiftLevel returns [Domain.LogicalExpression result]
	locals [Domain.BinaryExpressionType binaryExpressionType]
	: lhs=addLevel { $result = $lhs.result; }
	  ( ( LeftShiftArithmetic { $binaryExpressionType = Domain.BinaryExpressionType.LeftShift; }
	    | RightShiftArithmetic { $binaryExpressionType = Domain.BinaryExpressionType.RightShift; }
	    )
	    rhs=addLevel { $result = new Domain.BinaryExpression($ctx, $binaryExpressionType, $result, $rhs.result); }
	  )*
	;

addLevel returns [Domain.LogicalExpression result]
	locals [Domain.BinaryExpressionType binaryExpressionType]
	: lhs=multiplyLevel { $result = $lhs.result; }
	  ( ( Plus { $binaryExpressionType = Domain.BinaryExpressionType.Plus; }
	    | Minus { $binaryExpressionType = Domain.BinaryExpressionType.Minus; }
	    )
	    rhs=multiplyLevel { $result = new Domain.BinaryExpression($ctx, $binaryExpressionType, $result, $rhs.result); }
	  )*
	;

multiplyLevel returns [Domain.LogicalExpression result]
	locals [Domain.BinaryExpressionType binaryExpressionType]
	: lhs=tighterExpression { $result = $lhs.result; }
	  ( ( Multiply { $binaryExpressionType = Domain.BinaryExpressionType.Times; }
	    | Divide { $binaryExpressionType = Domain.BinaryExpressionType.Div; }
	    | Modulus { $binaryExpressionType = Domain.BinaryExpressionType.Modulo; }
	    )
	    rhs=tighterExpression { $result = new Domain.BinaryExpression($ctx, $binaryExpressionType, $result, $rhs.result); }
	  )*
	;

// Prefix operators. Unary plus builds no node: +x and x give the same model.
tighterExpression returns [Domain.LogicalExpression result]
	: Plus operand=tighterExpression { $result = $operand.result; }
	| Minus operand=tighterExpression { $result = new Domain.UnaryExpression($ctx, Domain.UnaryExpressionType.Negate, $operand.result); }
	| BitNot operand=tighterExpression { $result = new Domain.UnaryExpression($ctx, Domain.UnaryExpressionType.BitwiseNot, $operand.result); }
	| Not operand=tighterExpression { $result = new Domain.UnaryExpression($ctx, Domain.UnaryExpressionType.Not, $operand.result); }
	| PlusPlus assignable { $result = new Domain.IncrementDecrementExpression($ctx, $assignable.result, false, false); }
	| MinusMinus assignable { $result = new Domain.IncrementDecrementExpression($ctx, $assignable.result, true, false); }
	| postfixExpression { $result = $postfixExpression.result; }
	;

// A primary followed by calls, index lookups and chain steps ("." Normal, ":" StoreContext, either
// with "?" before it for a null-conditional step). Calls and lookups apply to the last step, which
// is appended to the chain of the first one: a.b(1)[2] chains b(1)[2] to a, and the result is a.
postfixExpression returns [Domain.LogicalExpression result]
	locals [Domain.LogicalExpression current, Domain.ContextChainType contextChainType = Domain.ContextChainType.Unknown, bool isNullable = false]
	: assignable PlusPlus { $result = new Domain.IncrementDecrementExpression($ctx, $assignable.result, false, true); }
	| assignable MinusMinus { $result = new Domain.IncrementDecrementExpression($ctx, $assignable.result, true, true); }
	| head=primaryExpression { $current = $head.result; }
	  ( arguments { $current = new Domain.Function($ctx, $current, $arguments.result.ToArray()); }
	  | memberIndexExpression { $current?.AddLookupExpression($memberIndexExpression.ctx, $memberIndexExpression.result, $memberIndexExpression.isNullable); }
	  | { if ($result == null) $result = $current; else $current?.SetContext($result, $contextChainType, $isNullable); $isNullable = false; }
	    ( QuestionMark { $isNullable = true; } )?
	    ( Dot { $contextChainType = Domain.ContextChainType.Normal; }
	      ( next=primaryExpression { $current = $next.result; }
	      | keywordName=keyword { $current = new Domain.Property($ctx, $keywordName.text); }
	      )
	    | Colon { $contextChainType = Domain.ContextChainType.StoreContext; }
	      stored=primaryExpression { $current = $stored.result; }
	    )
	  )*
	  { if ($result == null) $result = $current; else $current?.SetContext($result, $contextChainType, $isNullable); }
	;

primaryExpression returns [Domain.LogicalExpression result]
	: functionDeclaration { $result = $functionDeclaration.result; }
	| name=( Identifier | As | From | Await ) { $result = new Domain.Property($ctx, $name.text); }
	| literal { $result = $literal.result; }
	| OpenParen expressionSequenceInParentheses CloseParen { $result = $expressionSequenceInParentheses.result; }
	| block { $result = $block.result; }
	| expressionBlock { $result = $expressionBlock.result; }
	| sqlExpression { $result = $sqlExpression.result; }
	;

// "[...]" or "?[...]" after an expression; "? [" with a space opens a conditional: c ? [1] : [2].
memberIndexExpression returns [Domain.LogicalExpression result, bool isNullable]
	: ( {this.NextTwoTokensAdjacent()}? QuestionMark { $isNullable = true; } )? OpenBracket expressionSequence CloseBracket
	  { $result = $expressionSequence.result; }
	;

arrowFunctionParameters returns [List<Domain.Identifier> result]
	@init { $result = new List<Domain.Identifier>(); }
	: Identifier { $result.Add(new Domain.Identifier($ctx, $Identifier.text)); }
	| OpenParen ( formalParameterList { $result = $formalParameterList.result; } )? CloseParen
	;

// One expression, or a braced function body. "{" could open either; the expression (a block)
// is taken first.
arrowFunctionBody returns [Domain.LogicalExpression result]
	: singleExpression { $result = $singleExpression.result; }
	| OpenBrace functionBody CloseBrace { $result = $functionBody.result; }
	;

literal returns [Domain.LogicalExpression result]
	: INTEGER
	  {
	    try {
	        $result = new Domain.ValueExpression($ctx, int.Parse($INTEGER.text));
	    }
	    catch (OverflowException) {
	        $result = new Domain.ValueExpression($ctx, long.Parse($INTEGER.text));
	    }
	  }
	| FLOAT { $result = new Domain.ValueExpression($ctx, double.Parse($FLOAT.text, System.Globalization.NumberStyles.Float, numberFormatInfo)); }
	| STRING { $result = new Domain.ValueExpression($ctx, extractString($STRING.text)); }
	| BooleanLiteral { $result = new Domain.ValueExpression($ctx, bool.Parse($BooleanLiteral.text)); }
	| NullLiteral { $result = new Domain.ValueExpression($ctx); }
	| templateStringLiteral { $result = $templateStringLiteral.result; }
	| arrayLiteral { $result = $arrayLiteral.result; }
	| dictionaryLiteral { $result = $dictionaryLiteral.result; }
	;

// `text ${expression} text`: the expressions inside are parsed by TemplateStringLiteralExpression.
templateStringLiteral returns [Domain.TemplateStringLiteralExpression result]
	: TemplateStringLiteral { $result = new Domain.TemplateStringLiteralExpression($ctx, $TemplateStringLiteral.text); }
	;

dictionaryLiteral returns [Domain.DictionaryExpression result]
	: '#{' { $result = new Domain.DictionaryExpression($ctx); }
	  ( first=expressionTuple { $result.Contents.Add($first.result); }
	    ( Comma next=expressionTuple { $result.Contents.Add($next.result); } )*
	  )?
	  CloseBrace
	;

// "#sql{ ... }": statements that are turned into SQL instead of being evaluated.
sqlExpression returns [Domain.SqlExpression result]
	: '#sql{' statementList? CloseBrace
	  { $result = new Domain.SqlExpression($ctx, $statementList.ctx?.result ?? new Domain.ExpressionList($ctx, hasStatements: true)); }
	;

expressionTuple returns [Tuple<Domain.LogicalExpression, Domain.LogicalExpression> result]
	: first=singleExpression Colon second=singleExpression
	  { $result = new Tuple<Domain.LogicalExpression, Domain.LogicalExpression>($first.result, $second.result); }
	;

assignable returns [Domain.Identifier result]
	: Identifier { $result = new Domain.Identifier($ctx, $Identifier.text); }
	;

identifierName
	: Identifier
	| reservedWord
	;

reservedWord
	: keyword
	| NullLiteral
	| BooleanLiteral
	;

keyword
	: Break | Do | Instanceof | Typeof | Case | Else | New | Var | Catch | Finally | Return | Void
	| Continue | For | Switch | While | Debugger | Function | This | With | Default | If | Throw
	| Delete | In | Try | As | From | Let | Class | Enum | Extends | Super | Const | Export
	| Import | Async | Await
	;

eos
	: SemiColon
	| EOF
	| {this.LineTerminatorAhead()}?
	| {this.IsCloseBrace()}?
	;

// Lexer

INTEGER : [0-9]+ ;
FLOAT : [0-9]+ '.' [0-9]+ E? | [0-9]+ E ;
STRING
	: '"' ( '\\' . | ~["\\] )* '"'
	| '\'' ( '\\' . | ~['\\] )* '\''
	;
fragment E : [eE] [+-]? [0-9]+ ;

MultiLineComment : '/*' .*? '*/' -> channel(HIDDEN) ;
SingleLineComment : '//' ~[\r\n\u2028\u2029]* -> channel(HIDDEN) ;

OpenBracket : '[' ;
CloseBracket : ']' ;
OpenParen : '(' ;
CloseParen : ')' ;
OpenBrace : '{' ;
CloseBrace : '}' ;
SemiColon : ';' ;
Comma : ',' ;
Assign : '=' ;
QuestionMark : '?' ;
Colon : ':' ;
Ellipsis : '...' ;
Dot : '.' ;
PlusPlus : '++' ;
MinusMinus : '--' ;
Plus : '+' ;
Minus : '-' ;
BitNot : '~' ;
Not : '!' ;
Multiply : '*' ;
Divide : '/' ;
Modulus : '%' ;
Power : '**' ;
NullCoalesce : '??' ;
Hashtag : '#' ;
RightShiftArithmetic : '>>' ;
LeftShiftArithmetic : '<<' ;
RightShiftLogical : '>>>' ;
LessThan : '<' ;
MoreThan : '>' ;
LessThanEquals : '<=' ;
GreaterThanEquals : '>=' ;
Equals_ : '==' ;
NotEquals : '!=' ;
IdentityEquals : '===' ;
IdentityNotEquals : '!==' ;
BitAnd : '&' ;
BitXOr : '^' ;
BitOr : '|' ;
And : '&&' ;
Or : '||' ;
MultiplyAssign : '*=' ;
DivideAssign : '/=' ;
ModulusAssign : '%=' ;
PlusAssign : '+=' ;
MinusAssign : '-=' ;
LeftShiftArithmeticAssign : '<<=' ;
RightShiftArithmeticAssign : '>>=' ;
RightShiftLogicalAssign : '>>>=' ;
BitAndAssign : '&=' ;
BitXorAssign : '^=' ;
BitOrAssign : '|=' ;
PowerAssign : '**=' ;
ARROW : '=>' ;

Break : 'break' ;
Do : 'do' ;
Instanceof : 'instanceof' ;
Typeof : 'typeof' ;
Case : 'case' ;
Else : 'else' ;
New : 'new' ;
Var : 'var' ;
Catch : 'catch' ;
Finally : 'finally' ;
Return : 'return' ;
Void : 'void' ;
Continue : 'continue' ;
For : 'for' ;
Switch : 'switch' ;
While : 'while' ;
Debugger : 'debugger' ;
Function : 'function' ;
This : 'this' ;
With : 'with' ;
Default : 'default' ;
If : 'if' ;
Throw : 'throw' ;
Delete : 'delete' ;
In : 'in' ;
Try : 'try' ;
As : 'as' ;
From : 'from' ;
Let : 'let' ;
Class : 'class' ;
Enum : 'enum' ;
Extends : 'extends' ;
Super : 'super' ;
Const : 'const' ;
Export : 'export' ;
Import : 'import' ;
Async : 'async' ;
Await : 'await' ;
NullLiteral : 'null' ;
BooleanLiteral : 'true' | 'false' ;

WhiteSpaces : [\t\u000B\u000C\u0020\u00A0]+ -> channel(HIDDEN) ;
LineTerminator : [\r\n\u2028\u2029] -> channel(HIDDEN) ;
Identifier : IdentifierStart IdentifierPart* ;
TemplateStringLiteral : '`' ( '\\' . | ~[`\\] )* '`' ;

fragment IdentifierStart : [a-zA-Z_$\u00C0-\u1FFF\u3040-\uFFFD] ;
fragment IdentifierPart : IdentifierStart | [0-9] ;
