using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Xunit;

namespace Selvano.Utils.Tests;

/// <summary>
/// The Spark path's PythonSerializationVisitor, which writes a parsed expression as PySpark
/// column code (columns as F.col, logic as &amp;, | and ~).
/// </summary>
[Collection("Calc")]
public class PythonSerializationTests
{
    static PythonSerializationTests() => BaseContext.RegisterProductIndependentContextTypes();

    private static string ToPython(string expression, string leftDf = null)
    {
        var spark = new SparkExpression(null, new[] { Expression.Compile(expression).Root });
        var visitor = new PythonSerializationVisitor(BaseContext.CreateGenericContext(), leftDf);
        spark.Accept(visitor);
        return visitor.Result.ToString();
    }

    [Fact]
    public void WritesColumnsFunctionsAndLogicAsPySpark()
    {
        // & and | bind tighter than comparisons in Python, so their operands are parenthesised.
        Assert.Equal("((F.col(\"Amount\")>5) & (F.month(F.col(\"Created\"))==3)) | (~(F.col(\"Closed\")))",
            ToPython("Amount > 5 && month(Created) == 3 || !Closed"));
        Assert.Equal("F.col(\"l.Name\")==\"a\\\"b\"", ToPython("leftdf(\"Name\") == \"a\\\"b\"", "l"));
        Assert.Throws<CalculationException>(() => ToPython("upper(Name)"));
    }
}
