/*
 * Collects ANTLR syntax errors as messages with line and column appended, and records where the
 * first one occurred.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc
{
	public class DescriptiveErrorListener : BaseErrorListener
	{

		public IList<string> Errors { get; private set; } = new List<string>();
		public int? SourceLine, SourceColumn;
		public bool HasErrors { get { return Errors.Any(); } }
		public override void SyntaxError(IRecognizer recognizer, IToken offendingSymbol,
			int line, int charPositionInLine,
			string msg, RecognitionException e)
		{
			string detailedMsg = $"{msg} (at line: {line}, column: {charPositionInLine})";
			Errors.Add(detailedMsg);
			// The ?? keeps the position of the first reported error; later errors only add
			// messages.
			SourceLine = SourceLine ?? line;
			SourceColumn = SourceColumn ?? charPositionInLine;
		}
	}
}
