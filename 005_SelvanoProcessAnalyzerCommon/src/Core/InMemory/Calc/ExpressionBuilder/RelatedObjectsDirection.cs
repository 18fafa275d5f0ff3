namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
    /// <summary>
    /// Which link direction to follow when finding related objects; Any is 0.
    /// </summary>
    enum RelatedObjectsDirection
    {
        Any = 0,
        Outgoing = 1,
        Incoming = 2,
        // Both directions, duplicates dropped: what Any follows.
        Combined = Any,
    }
}
