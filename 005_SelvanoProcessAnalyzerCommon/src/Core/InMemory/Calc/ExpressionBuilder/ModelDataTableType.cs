/*
 * Distinguishes the two model data tables, events and cases.
 */
namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

public enum ModelDataTableType
{
	Events,
	Cases
}
