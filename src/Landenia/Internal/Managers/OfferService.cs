using Landenia.Internal.Contracts.Objects;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Landenia.Internal.Managers
{
    /// <summary>
    /// Client of the Offer Service's internal API, at the address in appSettings OfferServiceEndpoint.
    /// </summary>
    public class OfferService
    {
        /// <summary>
        /// Posts data's entries as form fields to internal/RunSanityCheck with HTTP Basic authentication.
        /// The body and its Errors are returned whatever the status code.
        /// </summary>
        /// <param name="throwOnError">Throw when the answer holds errors.</param>
        public OfferServiceResponseObject CallRunSanityCheckInternalAPI(string apiUser, string sharedSecret, Hashtable data, bool throwOnError)
        {
            var fields = new List<KeyValuePair<string, string>>();
            foreach (DictionaryEntry entry in data)
            {
                fields.Add(new KeyValuePair<string, string>(entry.Key.ToString(), entry.Value.ToString()));
            }

            // Read at call time, so an address that -s has just written is used.
            string address = ConfigurationManager.AppSettings["OfferServiceEndpoint"].TrimEnd('/') + "/internal/RunSanityCheck";
            var request = new HttpRequestMessage(HttpMethod.Post, address);
            request.Content = new FormUrlEncodedContent(fields);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(apiUser + ":" + sharedSecret)));

            using (var client = new HttpClient())
            using (HttpResponseMessage httpResponse = client.Send(request))
            {
                var response = new OfferServiceResponseObject();
                response.RawServiceResponse = new StreamReader(httpResponse.Content.ReadAsStream()).ReadToEnd();
                response.Errors = JObject.Parse(response.RawServiceResponse)["Errors"]?.ToObject<List<string>>() ?? new List<string>();

                if (throwOnError && response.Errors.Count != 0)
                {
                    throw new Exception(string.Join(Environment.NewLine, response.Errors));
                }
                return response;
            }
        }
    }
}
