/*
 * Builds table data for a root object id through a data provider.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public interface ITableDataGenerator
    {
        ITableData GetData(ISelvanoDataProviderAdaptor dataProvider, string rootId);
    }
}
