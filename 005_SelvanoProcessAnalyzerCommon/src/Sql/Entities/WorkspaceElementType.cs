/*
 * Kinds of workspace element: View is 0 and DataTable is set to 2, so Model is 3 and Script is 4.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public enum WorkspaceElementType
{
	View,
   
    DataTable = 2,

    Model,
    Script
}
