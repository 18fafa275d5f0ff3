using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.WebServices.BaseInterface.Objects;
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Factory for creating API objects.
    /// </summary>
    public interface IObjectFactory
    {
        /// <summary>
        /// Creates an BaseObject inherited object from row of data.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="responseRow">Result row data.</param>
        /// <returns>New object.</returns>
        T CreateObject<T>(ResultObject responseRow) where T : BaseObject;

        /// <summary>
        /// Creates an ValueCollection from row of data.
        /// </summary>
        /// <param name="responseElement">Result row data.</param>
        /// <param name="querySeries">List of series for series attribute.</param>
        /// <param name="queryPeriods">List of periods for period attribute.</param>
        /// <returns>The value collection.</returns>
        ValueContainer CreateValueCollection(ResultObject responseElement, IList<Series> querySeries, IList<Period> queryPeriods);
    }
}
