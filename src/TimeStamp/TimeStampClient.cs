using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Org.BouncyCastle.Tsp;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp
{
    public static class TimeStampClient
    {
        /// <summary>
        /// Posts the request to the TSA (application/timestamp-query) and returns the granted token.
        /// An HTTP error, a broken response, a token that does not match the request, or a refusal
        /// by the TSA throws.
        /// </summary>
        public static TimeStampToken RequestTimeStampToken(string tsaUrl, Request request, ICredentials credentials)
        {
            byte[] responseBytes;
            using (var handler = new HttpClientHandler { Credentials = credentials })
            using (var client = new HttpClient(handler))
            using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, tsaUrl))
            {
                httpRequest.Content = new ByteArrayContent(request.TspRequest.GetEncoded());
                httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                using (HttpResponseMessage httpResponse = client.Send(httpRequest))
                using (var memoryStream = new MemoryStream())
                {
                    httpResponse.EnsureSuccessStatusCode();
                    httpResponse.Content.ReadAsStream().CopyTo(memoryStream);
                    responseBytes = memoryStream.ToArray();
                }
            }

            var response = new TimeStampResponse(responseBytes);
            // Checks a token against the request (imprint, nonce, policy, certificate);
            // a refusal carries no token and passes through here.
            response.Validate(request.TspRequest);
            if (response.TimeStampToken == null)
            {
                throw new TspException("The TSA refused the request: status " + response.Status
                    + (response.GetStatusString() == null ? "" : ", " + response.GetStatusString())
                    + (response.GetFailInfo() == null ? "" : ", failInfo " + response.GetFailInfo().IntValue) + ".");
            }
            return new TimeStampToken(response.TimeStampToken);
        }
    }
}
