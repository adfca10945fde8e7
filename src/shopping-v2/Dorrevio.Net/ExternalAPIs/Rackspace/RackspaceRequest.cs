/*
 * Sends one HTTP request with an optional X-Auth-Token header and JSON body, and turns a 404 into
 * a null response. Json parses and disposes a response; Container and AccountDetails hold the
 * values read from Cloud Files headers.
 */
using System.Net;
using System.Text.Json.Nodes;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ExternalAPIs.Rackspace
{
    public static class RackspaceRequest
    {
        // null when Rackspace answers 404; any other HTTP error arrives as WebException
        public static HttpWebResponse Send(String method, String url, String token = null, JsonNode body = null)
        {
            var req = WebRequest.CreateHttp(url);
            req.Method = method;
            if (token != null) req.Headers["X-Auth-Token"] = token;
            if (body != null) {
                req.ContentType = "application/json";
                // The writer is disposed at the end of this block, closing the request stream
                // before GetResponse reads the reply.
                using var writer = new StreamWriter(req.GetRequestStream());
                writer.Write(body.ToJsonString());
            }
            try {
                return (HttpWebResponse)req.GetResponse();
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.NotFound) {
                return null;
            }
        }

        public static JsonNode Json(this HttpWebResponse resp)
        {
            // Disposing null is allowed, so a 404 response comes back as null and callers must use
            // ?. before indexing.
            using (resp) return resp == null ? null : JsonNode.Parse(resp.GetResponseStream());
        }
    }

    public class Container
    {
        public String Name {get; set;}
        public long Size {get; set;}

        public override String ToString() => Name;
    }

    public class AccountDetails
    {
        public int ContainerCount {get; set;}
    }
}
