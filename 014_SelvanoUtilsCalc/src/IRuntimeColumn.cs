/*
 * Contract exposing one settable boolean flag, IsTemporary.
 */
namespace Selvano.Utils.Calc
{
    public interface IRuntimeColumn
    {
        bool IsTemporary { get; set; }
    }
}
