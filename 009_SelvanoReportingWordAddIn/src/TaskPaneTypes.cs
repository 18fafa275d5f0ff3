namespace Selvano.Reporting.Word.AddIn
{
    /// <summary>
    /// The task panes the ribbon opens; adding and editing panes share a control and differ by this value.
    /// </summary>
    internal enum TaskPaneTypes
    {
        TagEditorPaneForAdding,
        TagEditorPaneForEditing,
        PropertySearchPane,
        LoopTagPane,
        ParameterPaneForAdding,
        ParameterPaneForEditing,
        ParameterConfigurationPane
    }
}
