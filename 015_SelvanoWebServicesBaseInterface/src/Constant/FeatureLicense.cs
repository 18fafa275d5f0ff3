using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface.Constant
{
    /// <summary>
    /// Licensed features asked for with <see cref="IService.CheckLicense"/>.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public enum FeatureLicense
    {
        [EnumMember]
        Word
    }
}
