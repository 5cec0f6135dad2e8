/*
 * Runs HTTPRequest against a local HttpListener on port 8080. In the first test, a background task
 * serves exactly one request. It records the method, path, X-Job header, content type, body and
 * Authorization header as one space-separated string, then replies 201 with an XML body. The
 * client side compares that string and the parsed response. The second test expects a null
 * response when no listener is started.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using UnifiedIODotNET;
using Xunit;

namespace UnifiedIODotNET.Tests
{
    public class HTTPTests
    {
        [Fact]
        public async Task SendsAnLEDMRequestAndReadsTheResponse()
        {
            using (HttpListener listener = new HttpListener())
            using (Address address = Address.CreateAddressFromIPAddress("127.0.0.1"))
            {
                listener.Prefixes.Add("http://127.0.0.1:8080/");
                listener.Start();
                // Task.Run is needed because GetContext blocks until a request arrives. Start must
                // come before GetResponse, or the connection would be refused.
                Task<string> served = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    HttpListenerRequest request = context.Request;
                    string seen = request.HttpMethod + " " + request.Url.AbsolutePath + " " + request.Headers["X-Job"] + " " +
                        request.ContentType + " " + new StreamReader(request.InputStream).ReadToEnd() + " " + request.Headers["Authorization"];
                    byte[] body = Encoding.UTF8.GetBytes("<Status>Ready</Status>");
                    context.Response.StatusCode = 201;
                    context.Response.ContentType = "text/xml";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    return seen;
                });

                HTTPRequest http = address.CreateHTTPRequest();
                http.SetURI("/DevMgmt/Job.xml");
                Assert.True(http.SetMethod("PUT"));
                http.SetHeader("X-Job", "42");
                http.SetContentType("text/xml");
                http.SetContent("<Job/>");
                http.SetUserName("admin");
                http.SetPassword("secret");
                http.SetAuthScheme(HTTP_Auth_Scheme.HTTP_Auth_Basic);
                HTTPResponse response = http.GetResponse();
                Assert.NotNull(response);

                // Basic auth sends "Basic " plus the Base64 of "user:password", here
                // "admin:secret". Awaiting served makes sure the server has finished recording.
                Assert.Equal("PUT /DevMgmt/Job.xml 42 text/xml <Job/> Basic " +
                    Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:secret")), await served);
                Assert.Equal(201, response.GetStatusCode());
                Assert.Equal("text/xml", response.GetContentType());
                Assert.Equal("<Status>Ready</Status>", response.GetContent());
                // GetContentBytes must return the raw body, which matches the UTF-8 bytes the
                // server wrote.
                Assert.Equal(Encoding.UTF8.GetBytes("<Status>Ready</Status>"), response.GetContentBytes());
                http.Dispose();
            }
        }

        [Fact]
        public void GivesNoResponseWhenNothingListens()
        {
            using (Address address = Address.CreateAddressFromIPAddress("127.0.0.1"))
            using (HTTPRequest http = address.CreateHTTPRequest())
            {
                // With nothing listening, GetResponse is expected to return null rather than
                // throw.
                Assert.Null(http.GetResponse());
            }
        }
    }
}
