/*
 * Kinds of model attribute; Diagram is the only one.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public enum ModelAttributeType
{
    Diagram,
}
