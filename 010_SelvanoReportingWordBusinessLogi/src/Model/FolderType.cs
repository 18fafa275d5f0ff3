/*
 * Distinguishes the kinds of node a model folder hierarchy holds.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public enum FolderType
    {
        ModelFolder,

        Branch,

        RootModel
    }

}
