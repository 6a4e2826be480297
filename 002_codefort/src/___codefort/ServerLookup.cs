using System;
using System.Collections.Generic;

namespace ___codefort
{
    /// <summary>
    /// Look-ups over lists of ServerEntry. Each gives the first match, or the default value (null)
    /// when no entry matches; items that are not ServerEntry never match.
    /// </summary>
    public static class ServerLookup
    {
        public static T FindById<T>(IEnumerable<T> items, int id)
        {
            foreach (T item in items)
            {
                ServerEntry server = item as ServerEntry;
                if (server != null && server.Id == id)
                    return item;
            }
            return default(T);
        }

        /// <summary>
        /// Match on CountryID, ignoring case.
        /// </summary>
        public static T FindByCountryId<T>(IEnumerable<T> items, string countryId)
        {
            foreach (T item in items)
            {
                ServerEntry server = item as ServerEntry;
                if (server != null && String.Equals(server.CountryID, countryId, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return default(T);
        }

        /// <summary>
        /// Match on PurposeID (the purpose entries of the country list).
        /// </summary>
        public static T FindByPurposeId<T>(IEnumerable<T> items, int purposeId)
        {
            foreach (T item in items)
            {
                ServerEntry server = item as ServerEntry;
                if (server != null && server.PurposeID == purposeId)
                    return item;
            }
            return default(T);
        }
    }
}
