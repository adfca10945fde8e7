/*
 * Unit tests for ParseBytes's size suffixes and for IsAuthErr's sorting of exceptions; the
 * IsAuthErr cases use a local HttpListener that answers each request with the status code given in
 * its path.
 */
using System.Net;
using System.Security.Authentication;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Utility;
using Dorrevio.Service.DataEraser;
using Xunit;

namespace DataEraser.Tests
{
    public class Rules
    {
        [Fact]
        public void ParseBytes()
        {
            Assert.Equal(10, "10".ParseBytes());
            Assert.Equal(10240, "10k".ParseBytes());
            Assert.Equal(5L << 20, "5M".ParseBytes());
            Assert.Equal(1L << 30, "1g".ParseBytes());
        }

        [Fact]
        public void IsAuthErr()
        {
            var url = $"http://127.0.0.1:{Jobs.FreePort()}/";
            using var http = new HttpListener { Prefixes = { url } };
            http.Start();
            Task.Run(() => {
                while (true) {
                    var ctx = http.GetContext();
                    // For "/497", Segments is ["/", "497"], so the answer is 497; the loop serves
                    // requests on a background task until the process ends.
                    ctx.Response.StatusCode = Int32.Parse(ctx.Request.Url.Segments[1]);
                    ctx.Response.Close();
                }
            });
            // GetResponse throws a WebException for a non-success status, so each call returns an
            // exception that carries that status.
            WebException Answer(int status) => Assert.Throws<WebException>(() => WebRequest.CreateHttp(url + status).GetResponse());

            Assert.True(new AuthError("refused").IsAuthErr());
            Assert.True(new Exception("outer", new AuthenticationException()).IsAuthErr());
            Assert.True(Answer(401).IsAuthErr());
            Assert.True(new Exception("outer", Answer(403)).IsAuthErr());
            Assert.True(Answer(497).IsAuthErr());
            Assert.False(Answer(500).IsAuthErr());
            Assert.False(new InvalidOperationException().IsAuthErr());
        }
    }
}
