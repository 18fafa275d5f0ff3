namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Holds lookup logic shared by the data providers, with the attribute fetch passed in as a
    /// delegate.
    /// </summary>
    public static class SelvanoWebServiceGenericDataProvider
    {

        /// <summary>
        /// The owner is a special case whose value is a comma separated list of ids. Need to fetch necessary attributes one by one + replace commas with semicolons.
        /// </summary>
        public static string GetPropertyValue(string propertyName, string objectId, Func<string, string, string> getAttributeValueFunc)
        {
            // The comparison ignores case, so "Owner.Name" also takes this path.
            if (propertyName.ToLower().Equals("owner.name") || propertyName.ToLower().Equals("owner.prettyname"))
            {
                var ownerIds = getAttributeValueFunc.Invoke(objectId, "owner.id");
                if (!string.IsNullOrEmpty(ownerIds))
                {
                    // Example: owner.id "a,b" gives the names of a and b joined as "a-name;
                    // b-name". Ids are not trimmed, so spaces after commas stay in the ids.
                    var ids = ownerIds.Split(",".ToCharArray());
                    var owners = new List<string>();
                    if (propertyName.ToLower().Equals("owner.name"))
                        owners = ids.Select(id => getAttributeValueFunc.Invoke(id, "name")).ToList();
                    else if (propertyName.ToLower().Equals("owner.prettyname"))
                        owners = ids.Select(id => getAttributeValueFunc.Invoke(id, "prettyname")).ToList();
                    return string.Join("; ", owners);
                }
                // An object with no owner ids gives an empty string rather than null.
                return string.Empty;
            }

            return getAttributeValueFunc.Invoke(objectId, propertyName);
        }
    }
}
