/*
 * Collects query-string parameters in a multi-valued name/value collection and merges them into a
 * URI. The Add overloads feed names and string values into the base collection, where a repeated
 * name gains another value. Combine joins any existing query, these parameters and the base URI
 * into a new, encoded query string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Collections.Specialized;

namespace fenmeDor
{
    /// <summary>
    /// Builds an URL query string
    /// </summary>
    public class UriQueryParams
    : NameValueCollection
    {
        public UriQueryParams()
        {
        }

        /// <summary>
        /// A null value adds the name with no value; any other value is stored through ToString.
        /// </summary>
        public void Add(string key, object value)
        {
            base.Add(key, (value != null) ? value.ToString() : null);
        }

        /// <summary>
        /// Each inner array is a name followed by its values: {"tag","a","b"} adds tag=a and tag=b,
        /// while {"tag"} adds nothing.
        /// </summary>
        public void Add(string[][] parameters)
        {
            if (parameters != null)
            {
                foreach (string[] keyValues in parameters)
                {
                    if (keyValues != null && keyValues.Length > 0)
                    {
                        string key = keyValues[0];
                        for (int i = 1; i < keyValues.Length; i++)
                        {
                            base.Add(key, keyValues[i]);
                        }
                    }
                }
            }
        }

        public void Add(List<KeyValuePair<string, object>> parameters)
        {
            if (parameters != null)
            {

                foreach (KeyValuePair<string, object> keyValue in parameters)
                {
                    Add(keyValue.Key, keyValue.Value);
                }
            }
        }

        public void Add(Dictionary<string, object> parameters)
        {
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> keyValue in parameters)
                {
                    Add(keyValue.Key, keyValue.Value);
                }
            }
        }

        /// <summary>
        /// Creates an URI combining URL and all the query string parameters
        /// </summary>
        public static System.Uri Combine(System.Uri uri, UriQueryParams parameters, bool replaceQueryString = false, bool clearEmptyParams = false)
        {
            // Pairs already in the URI's query come first, then the given parameters, with names
            // in first-insertion order. replaceQueryString drops the URI's own query.
            if (uri == null) return null;
            UriQueryParams queryParams = new UriQueryParams();
            if (!replaceQueryString)
                queryParams.Add(HttpUtility.ParseQueryString(uri.Query));
            if (parameters != null)
                queryParams.Add(parameters);

            UriBuilder b = new UriBuilder(uri);
            // With nothing to write, any query already on the URI is removed.
            if (queryParams.Count <= 0)
            {
                b.Query = string.Empty;
                return b.Uri;
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < queryParams.Count; i++)
            {
                string key = HttpUtility.UrlEncode(queryParams.GetKey(i));
                string prefixKey = (!string.IsNullOrEmpty(key)) ? (key + "=") : string.Empty;
                // A nameless entry, such as ParseQueryString produces for "?x", is written as the
                // bare value x unless clearEmptyParams drops it.
                if (!clearEmptyParams || !string.IsNullOrEmpty(prefixKey))
                {
                    string[] values = queryParams.GetValues(i);
                    if (values != null && values.Length > 0)
                    {
                        for (int v = 0; v < values.Length; v++)
                        {
                            key = HttpUtility.UrlEncode(values[v]);
                            if (!clearEmptyParams || !string.IsNullOrEmpty(key))
                            {
                                if (sb.Length > 0) sb.Append('&');
                                sb.Append(prefixKey);
                                sb.Append(key);
                            }
                        }
                    }
                    else
                    {
                        if (!clearEmptyParams)
                        {
                            if (sb.Length > 0) sb.Append('&');
                            sb.Append(prefixKey);
                        }
                    }
                }
            }
            b.Query = sb.ToString();
            return b.Uri;
        }

        public static System.Uri Combine(string url, UriQueryParams parameters, bool replaceQueryString = false, bool clearEmptyParams = false)
        {
            // A null or empty URL gives null; a relative or malformed one makes the Uri
            // constructor throw UriFormatException.
            if (!string.IsNullOrEmpty(url))
                return UriQueryParams.Combine(new System.Uri(url), parameters, replaceQueryString, clearEmptyParams);
            return null;
        }

        /// <summary>
        /// The collection initializer goes through Add(string, object), so a null value gives a
        /// valueless name.
        /// </summary>
        public static System.Uri Combine(System.Uri uri, string name, object value, bool replaceQueryString = false, bool clearEmptyParams = false)
        {
            return UriQueryParams.Combine(uri,
                new UriQueryParams()
                {
                    { name, value }
                },
                replaceQueryString,
                clearEmptyParams);
        }
    }
}
