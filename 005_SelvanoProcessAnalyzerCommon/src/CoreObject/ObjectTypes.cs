/*
 * Gives filter rule kinds named enum members whose numeric values come straight from
 * FilterRule.ExpressionType. GetModel is a bit set whose members are combined with | to choose
 * what a model read brings along.
 */
using System;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// Filter rule types by their object names; the values are those of FilterRule.ExpressionType.
    /// </summary>
    public enum ObjectTypeEnum
    {
        /// <summary>
        /// Each member takes its number from FilterRule.ExpressionType, so a cast either way yields
        /// the matching rule kind without a lookup.
        /// </summary>
        UnionExpression = FilterRule.ExpressionType.Union,
        IntersectionExpression = FilterRule.ExpressionType.Intersection,
        IncludeCaseAttributesExpression = FilterRule.ExpressionType.IncludeCaseAttributes,
        ExcludeCaseAttributesExpression = FilterRule.ExpressionType.ExcludeCaseAttributes,
        IncludeEventAttributesExpression = FilterRule.ExpressionType.IncludeEventAttributes,
        ExcludeEventAttributesExpression = FilterRule.ExpressionType.ExcludeEventAttributes
    }

    /// <summary>
    /// Filter rule expression types; the values are those of FilterRule.ExpressionType.
    /// </summary>
    public enum FilterRuleExpressionType
    {
        IncludeEventTypesExpression = FilterRule.ExpressionType.IncludeEventTypes,
        ExcludeEventTypesExpression = FilterRule.ExpressionType.ExcludeEventTypes,
        IncludeCasesExpression = FilterRule.ExpressionType.IncludeCases,
        ExcludeCasesExpression = FilterRule.ExpressionType.ExcludeCases,
        IncludeVariationsExpression = FilterRule.ExpressionType.IncludeVariations,
        ExcludeVariationsExpression = FilterRule.ExpressionType.ExcludeVariations,
        SetHidden = FilterRule.ExpressionType.SetHidden,
        ClearFiltersExpression = FilterRule.ExpressionType.ClearFilters,
        NegationExpression = FilterRule.ExpressionType.Negate
    }

    /// <summary>
    /// What GetModelViewFromDatabase reads besides the model itself.
    /// </summary>
    [Flags]
    public enum GetModel
    {
        /// <summary>
        /// None is zero, so HasFlag(None) is true for every value; test bits with &amp; instead.
        /// </summary>
        None = 0,
        ReportsBrief = 0x01,
        ReportsFull = 0x02,
        VisibleViewsOnly = 0x04,
        VisibleReportsOnly = 0x08,
        IncludeAttributeTypes = 0x10,
        IncludeEventTypes = 0x20,
        ViewsWithoutPermissionCheck = 0x40,
        ModelsAndDropFileContent = 0x80,
        /// <summary>
        /// Reports has the same value as ReportsFull (0x02), so it matches ReportsFull only and
        /// never includes ReportsBrief.
        /// </summary>
        Reports = ReportsFull
    }
}
