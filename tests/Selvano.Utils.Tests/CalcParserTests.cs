/*
 * Each test evaluates one source string in a new generic context and checks the final result.
 * Numbers are read through Convert, so the check holds whichever numeric type the evaluator
 * returns. Failures must surface as the thrown exception types that the last tests expect.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Xunit;

namespace Selvano.Utils.Tests;

/// <summary>
/// Expressions in the language's own syntax, parsed by the grammar (Calc.g4) and evaluated
/// through BaseContext.EvaluateExpression; one test per construct group.
/// </summary>
// RegisterProductIndependentContextTypes must finish before another class evaluates, so classes that call it share a collection (run one after another).
[Collection("Calc")]
public class CalcParserTests
{
    /// <summary>
    /// Runs once, before the first test of this class evaluates anything.
    /// </summary>
    static CalcParserTests() => BaseContext.RegisterProductIndependentContextTypes();

    private static object Eval(string expression) => BaseContext.CreateGenericContext().EvaluateExpression(expression);

    [Fact]
    public void ArithmeticFollowsPrecedence()
    {
        // Multiplication and division come first: 1 + 6 - 2 gives 5.
        Assert.Equal(5, Convert.ToInt32(Eval("1 + 2 * 3 - 8 / 4")));
        Assert.Equal(9, Convert.ToInt32(Eval("(1 + 2) * 3")));
        // Subtraction is left-associative: (10 - 4) - 7 is -1, whereas 10 - (4 - 7) would be 13.
        Assert.Equal(-1, Convert.ToInt32(Eval("10 - 4 - 7")));
        Assert.Equal(2.5, Convert.ToDouble(Eval("-0.5 + 3")));
        // && binds tighter than ||, so this is (true && true) || false.
        Assert.Equal(true, Eval("1 + 1 == 2 && !(3 < 2) || false"));
        Assert.Equal(3, Convert.ToInt32(Eval("null ?? 3")));
    }

    [Fact]
    public void StringsResolveEscapes()
    {
        // The single-quoted 'c\'' gives c', and the double-quoted part gives a quote, d and a
        // newline.
        Assert.Equal("abc'\"d\n", Eval("\"ab\" + 'c\\'' + \"\\\"d\\n\""));
    }

    [Fact]
    public void ArraysAndDictionariesAreBuiltAndIndexed()
    {
        // Indexing is zero-based: [2] is [3, 4], and then [1] is 4.
        Assert.Equal(4, Convert.ToInt32(Eval("[1, 2, [3, 4]][2][1]")));
        Assert.Equal("y", Eval("#{\"a\": \"x\", \"b\": \"y\"}[\"b\"]"));
    }

    [Fact]
    public void LetAndAssignmentSetVariables()
    {
        // Assignment is right-associative: y becomes 5, then x takes that value, so the sum is 10.
        Assert.Equal(10, Convert.ToInt32(Eval("let x = 1, y = 2; x = y = 5; x + y")));
        // A newline separates statements just as a semicolon does.
        Assert.Equal(3, Convert.ToInt32(Eval("let a = 1\nlet b = 2\na + b")));
    }

    [Fact]
    public void IfElseAndConditionalPickTheirBranch()
    {
        Assert.Equal("mid", Eval("let x = 2; if (x > 2) { \"big\" } else if (x == 2) { \"mid\" } else { \"small\" }"));
        Assert.Equal("no", Eval("let x = 1; x > 1 ? \"yes\" : x < 0 ? \"neg\" : \"no\""));
        Assert.Equal(2, Convert.ToInt32(Eval("let c = false; (c ? [1] : [2])[0]")));
    }

    [Fact]
    public void ForAndWhileLoop()
    {
        // 1 + 2 + 3 + 4 gives 10.
        Assert.Equal(10, Convert.ToInt32(Eval("let s = 0; for (let i = 1; i <= 4; i++) { s = s + i; } s")));
        // break leaves the loop at 3, long before n < 10 fails.
        Assert.Equal(3, Convert.ToInt32(Eval("let n = 0; while (n < 10) { n++; if (n == 3) break; } n")));
        // An empty condition loops until break.
        Assert.Equal(3, Convert.ToInt32(Eval("let n = 0; for (let i = 0; ; i++) { n = n + 1; if (n >= 3) break; } n")));
    }

    [Fact]
    public void TryCatchFinallyAndThrow()
    {
        // throw skips r = 5, catch sets 1 and finally adds 10, giving 11.
        Assert.Equal(11, Convert.ToInt32(Eval("let r = 0; try { throw \"oops\"; r = 5; } catch (e) { r = 1; } finally { r = r + 10; } r")));
        // An uncaught throw leaves the evaluator as UserCalculationException.
        Assert.Throws<UserCalculationException>(() => Eval("throw \"oops\""));
    }

    [Fact]
    public void SwitchFallsThroughToBreak()
    {
        // Case 2 falls through into case 3 until break, so the result is "b" then "c".
        Assert.Equal("bc", Eval("let r = \"\"; switch (2) { case 1: r = r + \"a\"; case 2: r = r + \"b\"; case 3: r = r + \"c\"; break; default: r = \"d\"; } r"));
        Assert.Equal("d", Eval("let r = \"\"; switch (9) { case 1: r = \"a\"; break; default: r = \"d\"; } r"));
        // The computed 2.0 still matches case 2.
        Assert.Equal("b", Eval("let r = \"\"; switch (1.5 + 0.5) { case 1: r = \"a\"; break; case 2: r = \"b\"; break; default: r = \"d\"; } r"));
    }

    [Fact]
    public void FunctionsAndArrowFunctions()
    {
        Assert.Equal(5, Convert.ToInt32(Eval("function add(a, b) { return a + b; } add(2, 3)")));
        Assert.Equal(16, Convert.ToInt32(Eval("let sq = x => x * x; sq(4)")));
    }

    [Fact]
    public void TemplateStringEvaluatesItsExpressions()
    {
        Assert.Equal("n=3, s=ab!", Eval("let n = 2; `n=${n + 1}, s=${\"a\" + \"b\"}!`"));
    }

    [Fact]
    public void PropertyChainsRunInTheContextOfTheirLeftSide()
    {
        Assert.Equal(5, Convert.ToInt32(Eval("\"hello\".ToUpper().Length")));
        Assert.Equal("HELLO", Eval("#{\"a\": \"hello\"}[\"a\"].ToUpper()"));
        // Member access on an array is applied to each element, giving the lengths 1 and 2.
        Assert.Equal(new[] { 1, 2 }, ((IEnumerable<object>)Eval("[\"a\", \"bb\"].Length")).Select(x => Convert.ToInt32(x)));
    }

    [Fact]
    public void SyntaxErrorGivesParseExceptionWithPosition()
    {
        var ex = Assert.Throws<ParseException>(() => Eval("let a = 1;\nlet b = a +* 2;"));
        Assert.Equal(2, ex.SourceLine);
        Assert.Equal(10, ex.SourceColumn);
    }
}
