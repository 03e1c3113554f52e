/*
 * Turns a JSON command into a REST call and returns the outcome as text. Execute passes the input
 * to RestClientWraper.Execute, which parses it with InitFromInputData, checks that its "action"
 * field names a RestClientLibActions member, and then runs Action_Execute. IsAction only reports
 * whether a name is such a member. Action_Execute reads the "request" object, builds a
 * fenmeDor.WebClient with its query parameters and headers, sends the verb and wraps the body with
 * InitOutputData. Any error message raised along the way replaces the result, so callers get
 * either the JSON envelope or a plain error string.
 */
using System;
using System.Net;
using fenmeDor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RestClientLib
{
    internal static class UnmanagedExports
    {
        #region Executor
        /// <summary>
        /// The main method RestClientLibrary uses to perform any action. Detection is performed by variable iput_value.Action.
        ///  e.g.: iput_value.Action == "RequestExecute".
        ///  The most important and basic RestClientLibrary action is: iput_value.Action == "RequestExecute". Using that action rest call has been performed
        /// </summary>
        public static void Execute(object inputData, out object result)
        {
            // No exception escapes here. The wrapper turns every failure into a returned message
            // string, so result is either the serialized envelope or that message.
            result = RestClientWraper.Execute(inputData);
        }

        public static void IsAction(object inputData, out object result)
        {
            // A null input formats to an empty string, which matches no action name, so the result
            // is 0.
            string actionName = string.Format("{0}", inputData);
            string[] listOfRestClientLibActions = Enum.GetNames(typeof(RestClientLibActions));
            foreach (string supportedAction in listOfRestClientLibActions)
            {
                // The comparison is ordinal and case-sensitive: "RequestExecute" gives 1, while
                // "requestexecute" gives 0. The result is a boxed int, not a bool.
                if (supportedAction == actionName)
                {
                    result = 1;
                    return;
                }
            }

            result = 0;
        }
        #endregion Executor

        #region ActionList
        /// <summary>
        /// List of actions supported by RestClientLibrary
        /// </summary>
        public enum RestClientLibActions
        {
            /// <summary>
            /// The member name is the value on the wire. Execute compares the input's "action" with
            /// RequestExecute.ToString(), and IsAction compares with Enum.GetNames.
            /// </summary>
            RequestExecute
        }


        #endregion ActionList

        #region InputDataWraper
        /// <summary>
        /// Holds the action name parsed for one call. Execute creates a fresh instance per call
        /// inside a using block, and Dispose only clears Action.
        /// </summary>
        protected class RestClientWraper : IDisposable
        {
            public string Action { get; internal set; }

            public RestClientWraper() { }

            /// <summary>
            /// This metod should be used by all methods or calls. InputData has standard structure.
            /// </summary>
            /// <param name="inputData">input data from BPA</param>
            /// <param name="error">error - if it was generated</param>
            public JObject InitFromInputData(object inputData, ref string error)
            {
                // The message set here makes Execute return it as the result.
                if (inputData == null)
                {
                    Action = null;
                    error = "no input data";
                    return null;
                }

                // Parsing is outside the try, so text that is not a JSON object throws here and
                // becomes an error message through the catch in Execute.
                JObject result = JObject.Parse(inputData.ToString());
                try
                {
                    // A missing "action" reads as null, which later fails the comparison and
                    // yields "action [] not supported". A value that cannot be read as a string
                    // throws and is caught below.
                    Action = result.Value<string>("action");
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    result = null;
                }

                return result;
            }

            /// <summary>
            /// Builds the reply envelope by appending source, action, error and response, in that
            /// order, to baseOutput or a new object. Action and error are omitted when blank.
            /// JObject.Add throws if baseOutput already has one of these names.
            /// </summary>
            public JObject InitOutputData(string actionName = null, string baseOutput = null, string error = null, string response = null)
            {
                JObject result = (baseOutput != null) ? JObject.Parse(baseOutput) : new JObject();

                result.Add("source", "RestClientLib");

                //akcja
                if (!string.IsNullOrWhiteSpace(actionName))
                {
                    result.Add("action", actionName);
                }

                //error
                if (!string.IsNullOrWhiteSpace(error))
                {
                    result.Add("error", error);
                }

                //response
                if (string.IsNullOrWhiteSpace(response))
                {
                    // The response key is always present; a blank body becomes JSON null.
                    result.Add("response", null);
                }
                else if (!response.StartsWith("{") || !response.EndsWith("}"))
                {
                    // Only text that starts with { and ends with } is tried as a nested object, so
                    // "[1,2]" or "OK" is stored as a plain string.
                    result.Add("response", response);
                }
                else
                {
                    //sprawdza czy jest to JSON obiekt => dodaje jako child
                    try
                    {
                        result.Add("response", JObject.Parse(response));
                    }
                    catch (Exception)
                    {
                        // Text such as "{not json}" fails to parse and is kept as a string, so a
                        // malformed body does not make the envelope fail.
                        result.Add("response", response);
                    }
                }

                return result;
            }

            public void Dispose()
            {
                Action = null;
            }

            /// <summary>
            /// Runs one command end to end. error is the single failure channel: InitFromInputData,
            /// Action_Execute and the catch all write to it, and the finally block lets any
            /// non-blank message overwrite result.
            /// </summary>
            public static object Execute(object inputData)
            {
                object result = null;
                string error = null;

                using (RestClientWraper action = new RestClientWraper())
                {
                    try
                    {
                        JObject inputObject = action.InitFromInputData(inputData, ref error);
                        // Covers a null object returned without a message, so the call still ends
                        // with an error rather than a null result.
                        if (string.IsNullOrWhiteSpace(error) && inputObject == null)
                        {
                            error = "no input data";
                        }

                        if (string.IsNullOrWhiteSpace(error))
                        {
                            // Any other value, including a missing action, is reported as not
                            // supported.
                            if (action.Action == RestClientLibActions.RequestExecute.ToString())
                            {
                                result = action.Action_Execute(inputObject, ref error);
                            }
                            else
                            {
                                error = "action [" + action.Action + "] not supported";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                    finally
                    {
                        //nie ma danych => ustalam wynik jako komunikat błędu
                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            // This also replaces a finished envelope. When the HTTP call fails,
                            // Action_Execute returns JSON with the error and the server body but
                            // also sets error, so a 404 reply reaches the caller only as the
                            // exception message.
                            result = error;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Maps the "request" object onto one WebClient call. It reads method, uri, body,
            /// content_type, output_file_name, parameters and headers, and missing fields read as
            /// null. The reply is built from whatever the client's last response stream holds.
            /// </summary>
            private string Action_Execute(JObject inputData, ref string error)
            {
                // Sets the process-wide protocol to TLS 1.2 only and registers the certificate
                // callback before any request is built.
                fenmeDor.Extensions.SetSecurityProtocols(fenmeDor.SecurityProtocolType.Tls12);

                // With an empty base URL the request uri is used as given. Empty user and password
                // mean MakeRequest adds no credentials. "UTF-8" makes InitPostData encode the body
                // with UTF8Encoding, and application/json stays the Content-Type unless
                // content_type overrides it.
                fenmeDor.WebClient oClient = new fenmeDor.WebClient("", "", "", "None")
                {
                    ContentType = "application/json",
                    ContentEncoding = "UTF-8"
                };

                // The null-conditional reads let a missing request object reach the final branch:
                // httpMethod is null and the error reads "method [] not supported".
                JObject jsonReq = inputData?.Value<JObject>("request");
                JArray jsonParameters = jsonReq?.Value<JArray>("parameters");
                JArray jsonHeaders = jsonReq?.Value<JArray>("headers");
                string httpMethod = jsonReq?.Value<string>("method");
                string uri = jsonReq?.Value<string>("uri");
                string body = jsonReq?.Value<string>("body");
                string contentType = jsonReq?.Value<string>("content_type");
                string outputFileName = jsonReq?.Value<string>("output_file_name");

                // Each parameters entry may be an object with name and value, or a bare value used
                // as a key. A repeated name adds another value to the same key.
                UriQueryParams parameters = new UriQueryParams();
                if (jsonParameters?.Count > 0)
                {
                    foreach (JToken jToken in jsonParameters)
                    {
                        JProperty jsonParam = jToken as JProperty;
                        if (jsonParam != null)
                        {
                            parameters.Add(jsonParam.Name, jsonParam.Value);
                        }
                        else
                        {
                            JObject jsonParamObject = jToken as JObject;
                            if (jsonParamObject != null)
                            {
                                // A missing value leaves the key valueless, and
                                // UriQueryParams.Combine writes it as "name=" because
                                // clearEmptyParams is false.
                                parameters.Add(jsonParamObject.Value<string>("name"), jsonParamObject.Value<string>("value"));
                            }
                            else
                            {
                                JValue jsonParamValue = jToken as JValue;
                                if (jsonParamValue != null)
                                {
                                    // A bare value such as "verbose" becomes the key verbose with
                                    // no value and is sent as "verbose=".
                                    parameters.Add(string.Format("{0}", jsonParamValue), null);
                                }
                            }
                        }
                    }
                }

                // Each verb method runs this handler after MakeRequest and before the body is
                // written, so headers set here reach the request. For a file request, which is not
                // an HttpWebRequest, it does nothing.
                oClient.OnInitCustomHeaders += (sender, data) =>
                {
                    if (jsonHeaders?.Count > 0)
                    {
                        if (data?.Request != null && data.Request is System.Net.HttpWebRequest)
                        {
                            foreach (JToken jToken in jsonHeaders)
                            {
                                JProperty jsonHeader = jToken as JProperty;
                                if (jsonHeader != null)
                                {
                                    ((HttpWebRequest)data.Request).SetHeadersKeyValue(jsonHeader.Name, string.Format("{0}", jsonHeader.Value));
                                }
                                else
                                {
                                    JObject jsonHeaderObject = jToken as JObject;
                                    // A missing value is sent as an empty header value. Set
                                    // replaces a header of the same name that MakeRequest already
                                    // placed, such as X-Limit.
                                    if (jsonHeaderObject != null)
                                    {
                                        ((HttpWebRequest)data.Request).SetHeadersKeyValue(jsonHeaderObject.Value<string>("name"), jsonHeaderObject.Value<string>("value") ?? "");
                                    }
                                }
                            }
                        }
                    }
                };
                try
                {
                    // Matching is case-sensitive, so "get" is unsupported. GET passes no date,
                    // depth or limit, so MakeRequest sends X-Limit: 500. PUT and DELETE take no
                    // output file, so output_file_name only affects GET and POST.
                    if (httpMethod == "GET")
                    {
                        oClient.GET(uri, parameters, null, null, null, outputFileName);
                    }
                    else if (httpMethod == "POST")
                    {
                        oClient.POST(uri, parameters, body, contentType, outputFileName);
                    }
                    else if (httpMethod == "PUT")
                    {
                        oClient.PUT(uri, parameters, body, contentType);
                    }
                    else if (httpMethod == "DELETE")
                    {
                        oClient.DELETE(uri, parameters);
                    }
                    else
                    {
                        error = "method [" + httpMethod + "] not supported";
                    }
                }
                catch (Exception ex)
                {
                    // Transport failures, error statuses and header errors land here. The client
                    // has already copied any error response body into LastResponseStream, so that
                    // body still appears in the envelope.
                    error = ex.Message;
                }
                // GetResponseValue rewinds LastResponseStream on exit, so the whole body is read
                // here. When no request was sent, the stream is the empty one made at construction
                // and the response is null.
                return InitOutputData(Action, null, error, oClient.LastResponseStream.ReadToEnd_str()).ToString(Formatting.None);
            }
        }
        #endregion InputDataWraper

    }

}
