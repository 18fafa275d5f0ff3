/*
 * Enumerates four cache table kinds, from event-to-object mappings through case data.
 */
namespace Selvano.Utils.Calc
{
    public enum CacheTableType
    {
        EventToObject,
        ObjectToObject,
        Objects,
        CaseData
    }
}
