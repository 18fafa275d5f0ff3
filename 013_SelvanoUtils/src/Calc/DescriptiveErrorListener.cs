/*
 * Gathers ANTLR lexer and parser syntax errors as readable messages instead of writing them out.
 * It also counts ambiguity reports separately from the errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Sharpen;
using Antlr4.Runtime.Dfa;

namespace Selvano.Utils.Calc
{
    public class DescriptiveErrorListener : BaseErrorListener, IAntlrErrorListener<int>
    {
        public bool HasErrors => Errors.Any();

        public int AmbiguityCount { get; private set; } = 0;

        public int? SourceLine;
        public int? SourceColumn;

        public IList<string> Errors { get; private set; } = new List<string>();

        public override void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol, int line,
            int charPositionInLine, string msg, RecognitionException e)
        {
            // Token-based parser errors are forwarded to the int-based overload, so lexer and
            // parser errors share one formatting path.
            SyntaxError(output, recognizer, 0, line, charPositionInLine, msg, e);
        }

        public void SyntaxError(TextWriter output, IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
        {
            var message = $"{msg} (at line: {line}, column: {charPositionInLine})";

            Errors.Add(message);

            // The ?? keeps the position of the first error; later errors add messages but do not
            // move it.
            SourceLine = SourceLine ?? line;
            SourceColumn = SourceColumn ?? charPositionInLine;
        }

        public override void ReportAmbiguity(Parser recognizer, DFA dfa, int startIndex, int stopIndex, bool exact,
            BitSet ambigAlts, ATNConfigSet configs)
        {
            // Ambiguities are only counted and do not add to Errors, so HasErrors stays false for
            // them.
            AmbiguityCount += 1;
        }
    }
}
