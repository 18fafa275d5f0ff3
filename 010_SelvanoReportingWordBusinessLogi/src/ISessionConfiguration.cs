/*
 * Exposes the session id that a configuration carries.
 */
namespace Selvano.Reporting.Word.BusinessLogic
{
    public interface ISessionConfiguration {
        string SessionId { get; }
    }
}
