namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Type of a definition option of a tag definition.
    /// </summary>
    public enum TagDefinitionOptionType
    {
        /// <summary>
        /// The full id of the SELVANO Process Analyzer scorecard element.
        /// </summary>
        FullId,

        /// <summary>
        /// The name of a SELVANO Process Analyzer scorecard element.
        /// </summary>
        PropertyName,

        /// <summary>
        /// The name of a document parameter.
        /// </summary>
        ParameterName,

        /// <summary>
        /// The query to get values for the parameter.
        /// </summary>
        Query,

        /// <summary>
        /// The options of a parameter.
        /// </summary>
        Options,

        /// <summary>
        /// The name of a variable to populate in the loop.
        /// </summary>
        VariableName,

        /// <summary>
        /// The type of a table.
        /// </summary>
        TableType,

        /// <summary>
        /// The start date of a date range.
        /// </summary>
        StartDate,

        /// <summary>
        /// The end date of a date range.
        /// </summary>
        EndDate,

        /// <summary>
        /// The series of a value. If none is specified all are included.
        /// </summary>
        Series,

        /// <summary>
        /// The custom column captions of a table.
        /// </summary>
        ColumnCaptions,

        /// <summary>
        /// The custom column properties of a table.
        /// </summary>
        ColumnProperties,

        /// <summary>
        /// The period id of a value. If none is specified all are included.
        /// </summary>
        PeriodId,

        /// <summary>
        /// The period name of a value. If none is specified all are included.
        /// </summary>
        PeriodName,

        /// <summary>
        /// The period date of a value. If none is specified all are included.
        /// </summary>
        PeriodDate,

        /// <summary>
        /// The start offset for expanding the selected period range.
        /// </summary>
        StartPeriodOffset,

        /// <summary>
        /// The end offset for expanding the selected period range.
        /// </summary>
        EndPeriodOffset,

        /// <summary>
        /// The type of a loop.
        /// </summary>
        LoopType,

        /// <summary>
        /// Whether to show the units of a value.
        /// </summary>
        ShowUnit,

        /// <summary>
        /// The measure to link to an object in table.
        /// </summary>
        MeasureId,

        /// <summary>
        /// The sorting of search results.
        /// </summary>
        SortBy,

        /// <summary>
        /// List of pre-selected parameter values.
        /// </summary>
        SelectedParametersList,

        /// <summary>
        /// States whether users should be able to select multiple values for this parameter.
        /// </summary>
        MultiSelectableParameter,

        /// <summary>
        /// The description of a tag.
        /// </summary>
        Description,

        /// <summary>
        /// The template of a tag.
        /// </summary>
        Template
    }
}
