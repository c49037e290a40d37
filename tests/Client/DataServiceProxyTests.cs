using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ProcessMapEditor.Data;
using Xunit;

namespace ProcessMap.Tests.Client
{
    [Collection("Client")]
    public class DataServiceProxyTests
    {
        /// <summary>Answers one request on a free local port and hands back what it saw.</summary>
        private static Task<string> ServeOnce(out string baseUrl, int status, string body)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/Extensions/ProcessMapExtension/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string seen = context.Request.Url.AbsolutePath + " " + context.Request.Headers["Cookie"] + " " + context.Request.Headers["SOAPAction"];
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                listener.Stop();
                return seen;
            });
        }

        [Fact]
        public void Ping_CallsTheWebServiceWithTheFormsCookie_AndThrowsOnFailure()
        {
            Task<string> served = ServeOnce(out string baseUrl, 200,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><PingResponse xmlns=\"urn:ProcessMap\" /></soap:Body></soap:Envelope>");
            DataFactory.ProcessMapBasePath = baseUrl;
            DataFactory.Instance.Credentials = null;
            DataFactory.Instance.FormsAuthenticateCookieName = ".ASPXAUTH";
            DataFactory.Instance.FormsAuthenticateCookieValue = "TICKET";
            DataFactory.Instance.FormsAuthenticateCookiePath = "/";
            DataFactory.Instance.FormsAuthenticateCookieDomain = "127.0.0.1";
            DataFactory.Instance.DataService.Ping();
            Assert.Equal("/Extensions/ProcessMapExtension/DataService.asmx .ASPXAUTH=TICKET \"urn:ProcessMap/Ping\"", served.Result);

            served = ServeOnce(out baseUrl, 401, "");
            DataFactory.ProcessMapBasePath = baseUrl;
            Assert.ThrowsAny<Exception>(() => DataFactory.Instance.DataService.Ping());
            served.Wait();
            DataFactory.Instance.FormsAuthenticateCookieValue = null;
        }
    }
}
