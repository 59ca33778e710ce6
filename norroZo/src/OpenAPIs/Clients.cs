/*
 * Typed HTTP clients for the SMS campaign service. Each method builds a relative path with escaped
 * segments, adds query parameters through Query, and hands the path to ClientBase.SendAsync. That
 * method prefixes BaseUrl, sends any body as JSON, returns the raw answer bytes, and throws
 * ApiException for any status outside 2xx. The generic overload then decodes those bytes as UTF-8
 * JSON into the expected contract. BaseUrl comes from the settings when a client is built and can
 * be changed before the first call.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Vega.PolarisMailing;

namespace norroZo.OpenAPIs
{
    /// <summary>
    /// Clients of the SMS campaign service. The caller's HttpClient carries the headers (X-Api-Key);
    /// every URL is built from BaseUrl.
    /// </summary>
    public partial class AccountsClient : ClientBase
    {
        public AccountsClient(HttpClient httpClient) : base(httpClient)
        {
        }

        public Task<Account> GetAccountAsync(string accountCode)
        {
            // Escaping keeps the account code as a single path segment: "A B/1" becomes
            // "A%20B%2F1".
            return SendAsync<Account>(HttpMethod.Get, "accounts/" + Uri.EscapeDataString(accountCode), null);
        }

        // The page listing the campaigns created between from and to, as HTML bytes.
        public Task<byte[]> GetAccountStatementReportAsHTMLAsync(string accountCode, DateTimeOffset? from, DateTimeOffset? to, CancellationToken cancellationToken)
        {
            // The bytes are returned undecoded. Null bounds are dropped from the query rather than
            // sent empty.
            return SendAsync(HttpMethod.Get, "accounts/" + Uri.EscapeDataString(accountCode) + "/statement.html" + Query("from", from, "to", to), null, cancellationToken);
        }

        public Task PutAccountAsync(string accountCode, AccountModification body)
        {
            // Only the status is checked; any answer body is read and then discarded.
            return SendAsync(HttpMethod.Put, "accounts/" + Uri.EscapeDataString(accountCode), body, CancellationToken.None);
        }
    }

    public partial class CampaignsClient : ClientBase
    {
        public CampaignsClient(HttpClient httpClient) : base(httpClient)
        {
        }

        public Task<CampaignEditable> PostCampaignAsync(CampaignModification body, bool? sendNow)
        {
            // A null sendNow adds nothing, giving "campaigns", while true gives
            // "campaigns?sendNow=true".
            return SendAsync<CampaignEditable>(HttpMethod.Post, "campaigns" + Query("sendNow", sendNow), body);
        }

        // send = true puts the campaign into sending.
        public Task<CampaignEditable> PutCampaignAsync(long id, bool? send)
        {
            return SendAsync<CampaignEditable>(HttpMethod.Put, "campaigns/" + id + Query("send", send), null);
        }

        public Task<CampaignEditable> DeleteCampaignAsync(long id)
        {
            return SendAsync<CampaignEditable>(HttpMethod.Delete, "campaigns/" + id, null);
        }

        public Task<CampaignEditable> GetCampaignAsync(long id, bool? includeRecipients)
        {
            return SendAsync<CampaignEditable>(HttpMethod.Get, "campaigns/" + id + Query("includeRecipients", includeRecipients), null);
        }

        // createdAfter is inclusive, createdBefore exclusive.
        public Task<DataSetOfCampaign> GetCampaignsAsync(string accountCode, CampaignStates? status, JobTypes? campaignType, bool? sortDescending, DateTimeOffset? createdBefore, DateTimeOffset? createdAfter, int? take)
        {
            // Null filters are left out. For example, accountCode "C1" and take 10 with everything
            // else null give "campaigns?accountCode=C1&take=10". Enum values go out as their
            // names, such as "Draft".
            return SendAsync<DataSetOfCampaign>(HttpMethod.Get, "campaigns" + Query("accountCode", accountCode, "status", status, "campaignType", campaignType, "sortDescending", sortDescending, "createdBefore", createdBefore, "createdAfter", createdAfter, "take", take), null);
        }

        // One "number;code;carrier" line for each number that could not be sent to.
        public async Task<string> GetCampaignErrorCsvAsync(long id)
        {
            byte[] content = await SendAsync(HttpMethod.Get, "campaigns/" + id + "/errors.csv", null, CancellationToken.None).ConfigureAwait(false);
            // The CSV is decoded as UTF-8 text.
            return Encoding.UTF8.GetString(content);
        }
    }

    public abstract class ClientBase
    {
        /// <summary>
        /// The HttpClient is the caller's; it is kept but never disposed here.
        /// </summary>
        private HttpClient _httpClient;

        protected ClientBase(HttpClient httpClient)
        {
            _httpClient = httpClient;
            BaseUrl = norroZo.Properties.Settings.Default.UrlServiceSMS;
        }

        public string BaseUrl { get; set; }

        // "?name=value&..." from name/value pairs, without the null values. Dates in round-trip form.
        protected static string Query(params object[] namesAndValues)
        {
            StringBuilder query = new StringBuilder();
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                object value = namesAndValues[i + 1];
                if (value == null)
                    continue;
                string text;
                if (value is DateTimeOffset)
                    text = ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture);
                else if (value is bool)
                    text = (bool)value ? "true" : "false";
                else
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                // The first kept pair starts with "?", the rest with "&", so a list whose values
                // are all null yields "".
                query.Append(query.Length == 0 ? "?" : "&").Append(namesAndValues[i]).Append('=').Append(Uri.EscapeDataString(text));
            }
            return query.ToString();
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, string pathAndQuery, object body)
        {
            byte[] content = await SendAsync(method, pathAndQuery, body, CancellationToken.None).ConfigureAwait(false);
            // The whole body is decoded as UTF-8 before Newtonsoft deserializes it into T.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(content));
        }

        // Sends the request (body as JSON) and returns the answer's bytes; outside 2xx, throws ApiException.
        protected async Task<byte[]> SendAsync(HttpMethod method, string pathAndQuery, object body, CancellationToken cancellationToken)
        {
            // TrimEnd leaves exactly one slash whether or not BaseUrl ends with one, so "base/"
            // plus "campaigns" gives "base/campaigns".
            using (HttpRequestMessage request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + "/" + pathAndQuery))
            {
                // Without a body no Content is set, so GET, DELETE and body-less PUT requests go
                // out empty.
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check, so the service's error text can be
                    // carried in ApiException.Response.
                    byte[] content = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    // Only codes 200 to 299 count as success; redirects that reach here throw as
                    // well.
                    if (status < 200 || status >= 300)
                        throw new ApiException(string.Format("Réponse inattendue du service (code HTTP {0}).", status), status, Encoding.UTF8.GetString(content));
                    return content;
                }
            }
        }
    }

    public class ApiException : Exception
    {
        /// <summary>
        /// The message only states the HTTP code; StatusCode and Response keep the raw code and the
        /// answer body for callers that need the details.
        /// </summary>
        public ApiException(string message, int statusCode, string response) : base(message)
        {
            StatusCode = statusCode;
            Response = response;
        }

        public int StatusCode { get; private set; }

        // The body of the answer.
        public string Response { get; private set; }
    }
}
