/*
 * Holds the static name tables of the calculator parser, built on the ANTLR runtime. Rule names
 * are indexed by rule number, and literal and symbolic token names are indexed by token type. The
 * two token arrays are combined into one vocabulary. They run in parallel, so entry i of each
 * describes the same token type, and any edit must keep both aligned.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Diagnostics;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using DFA = Antlr4.Runtime.Dfa.DFA;
using Antlr4.Runtime.Misc;

namespace Selvano.Utils.Calc.Grammar {
public partial class CalcParser : Parser {
	/// <summary>
	/// Position is the rule index, so "program" is rule 0 and "eos" is the last rule; reordering
	/// entries would mislabel rules in parse trees and diagnostics.
	/// </summary>
	public static readonly string[] ruleNames = {
		"program", "sourceElement", "statement", "block", "statementList", "variableStatement", 
		"variableDeclaration", "functionDeclaration", "formalParameterList", "formalParameterArg", 
		"functionBody", "sourceElements", "returnStatement", "ifStatement", "iterationStatement", 
		"emptyStatement", "expressionStatement", "expressionSequenceInParentheses", 
		"expressionSequence", "arrayLiteral", "elementList", "arrayElement", "arguments", 
		"argument", "singleExpression", "anonymousFunction", "memberIndexExpression", 
		"arrowFunctionParameters", "arrowFunctionBody", "literal", "dictionaryLiteral", 
		"expressionTuple", "assignable", "identifierName", "reservedWord", "keyword", 
		"eos"
	};

	/// <summary>
	/// Index is the token type; null marks a type with no fixed spelling, such as 0, or 2 to 7 for
	/// numbers, strings and comments. For example, index 8 is '[', matching "OpenBracket" at index
	/// 8 of the symbolic names.
	/// </summary>
	private static readonly string[] _LiteralNames = {
		null, "'#{'", null, null, null, null, null, null, "'['", "']'", "'('", 
		"')'", "'{'", "'}'", "';'", "','", "'='", "'?'", "':'", "'...'", "'.'", 
		"'++'", "'--'", "'+'", "'-'", "'~'", "'!'", "'*'", "'/'", "'%'", "'**'", 
		"'??'", "'#'", "'>>'", "'<<'", "'>>>'", "'<'", "'>'", "'<='", "'>='", "'=='", 
		"'!='", "'==='", "'!=='", "'&'", "'^'", "'|'", "'&&'", "'||'", "'*='", 
		"'/='", "'%='", "'+='", "'-='", "'<<='", "'>>='", "'>>>='", "'&='", "'^='", 
		"'|='", "'**='", "'=>'", "'break'", "'do'", "'instanceof'", "'typeof'", 
		"'case'", "'else'", "'new'", "'var'", "'catch'", "'finally'", "'return'", 
		"'void'", "'continue'", "'for'", "'switch'", "'while'", "'debugger'", 
		"'function'", "'this'", "'with'", "'default'", "'if'", "'throw'", "'delete'", 
		"'in'", "'try'", "'as'", "'from'", "'let'", "'class'", "'enum'", "'extends'", 
		"'super'", "'const'", "'export'", "'import'", "'async'", "'await'", "'null'"
	};
	/// <summary>
	/// Index 1 is null because '#{' has a spelling but no symbolic name. The last entries, from
	/// BooleanLiteral to Identifier, have no literal spelling.
	/// </summary>
	private static readonly string[] _SymbolicNames = {
		null, null, "INTEGER", "FLOAT", "STRING", "E", "MultiLineComment", "SingleLineComment", 
		"OpenBracket", "CloseBracket", "OpenParen", "CloseParen", "OpenBrace", 
		"CloseBrace", "SemiColon", "Comma", "Assign", "QuestionMark", "Colon", 
		"Ellipsis", "Dot", "PlusPlus", "MinusMinus", "Plus", "Minus", "BitNot", 
		"Not", "Multiply", "Divide", "Modulus", "Power", "NullCoalesce", "Hashtag", 
		"RightShiftArithmetic", "LeftShiftArithmetic", "RightShiftLogical", "LessThan", 
		"MoreThan", "LessThanEquals", "GreaterThanEquals", "Equals_", "NotEquals", 
		"IdentityEquals", "IdentityNotEquals", "BitAnd", "BitXOr", "BitOr", "And", 
		"Or", "MultiplyAssign", "DivideAssign", "ModulusAssign", "PlusAssign", 
		"MinusAssign", "LeftShiftArithmeticAssign", "RightShiftArithmeticAssign", 
		"RightShiftLogicalAssign", "BitAndAssign", "BitXorAssign", "BitOrAssign", 
		"PowerAssign", "ARROW", "Break", "Do", "Instanceof", "Typeof", "Case", 
		"Else", "New", "Var", "Catch", "Finally", "Return", "Void", "Continue", 
		"For", "Switch", "While", "Debugger", "Function", "This", "With", "Default", 
		"If", "Throw", "Delete", "In", "Try", "As", "From", "Let", "Class", "Enum", 
		"Extends", "Super", "Const", "Export", "Import", "Async", "Await", "NullLiteral", 
		"BooleanLiteral", "WhiteSpaces", "LineTerminator", "Identifier"
	};
	/// <summary>
	/// For a given token type, the vocabulary's display name uses the literal name if there is one,
	/// then the symbolic name, and otherwise the type number.
	/// </summary>
	public static readonly IVocabulary DefaultVocabulary = new Vocabulary(_LiteralNames, _SymbolicNames);

	/// <summary>
	/// The array is sized by the symbolic-name count, so it covers every token type index up to
	/// Identifier.
	/// </summary>
	[System.Obsolete("Use Vocabulary instead.")]
	public static readonly string[] tokenNames = GenerateTokenNames(DefaultVocabulary, _SymbolicNames.Length);
	static System.Globalization.NumberFormatInfo numberFormatInfo = new System.Globalization.NumberFormatInfo();

	public static readonly string _serializedATN = "";
	public static readonly ATN _ATN =
		new ATNDeserializer().Deserialize(_serializedATN.ToCharArray());

}
} // namespace Selvano.Utils.Calc.Grammar
