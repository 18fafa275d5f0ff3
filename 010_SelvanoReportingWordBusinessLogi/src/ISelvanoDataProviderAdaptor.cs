/*
 * Declares the data access a tag relies on: the underlying web service provider, reading one named
 * property of an object, fetching an image with options, and listing object ids matched by a query
 * with criteria, sorting and options.
 */
using System.Collections.Generic;
using System.Drawing;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.BusinessLogic
{
    /// <summary>
    /// Default interface for a data provider
    /// </summary>
    public interface ISelvanoDataProviderAdaptor
    {
        ISelvanoWebServiceDataProvider WebServiceDataProvider { get; }

        string GetObjectProperty(string objectId, string propertyName);

        Image GetImage(string imageObjectId, string options);

        IEnumerable<string> GetObjectIdsByQuery(string query, string criteria, string sortBy, string options);
    }
}
