using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// Access level granted or withdrawn by <see cref="IService.SetAccessLevel"/>.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public enum AccessLevel
    {
    }
}
