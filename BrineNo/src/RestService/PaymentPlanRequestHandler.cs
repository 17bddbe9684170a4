using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using BrineNo.Exceptions;
using BrineNo.RestService.Handlers;
using Newtonsoft.Json;

namespace BrineNo.RestService
{
    /// <summary>
    /// Sends payment plan requests to the server with a bearer token: AccessTokenHandler puts the
    /// stored access token on each request, and fetches a new one (POST /GatewayWebapp/data/auth/token)
    /// when there is none or it has expired.
    /// </summary>
    public class PaymentPlanRequestHandler
    {
        public async Task<T> SendRequestAsync<T>(string url, HttpMethod requestType)
        {
            using (var handler = new AccessTokenHandler { RequestHandler = new RequestHandler(), InnerHandler = new HttpClientHandler() })
            using (var client = new HttpClient(handler))
            using (var request = new HttpRequestMessage(requestType, RequestHandler.GetServerLocationURL() + url))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                HttpResponseMessage response = await client.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpCodeException("There was a problem making the request", response.StatusCode);
                }

                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
