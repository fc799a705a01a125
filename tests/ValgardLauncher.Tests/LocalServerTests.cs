/*
 * Shared HTTP helpers plus one test of the local server. Send is the single request path: WaitFor
 * retries it until a server answers, and the launcher and update tests reuse both helpers. The
 * test starts a server on 38290 over the assets next to the test binaries. It checks the page, a
 * 404, refused link schemes and a 403 for a foreign origin, then that Stop ends listening.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

public class LocalServerTests
{
    // Sends a request, a POST from the page's own origin unless another is given, and answers the status and body,
    // 4xx and 5xx included.
    internal static string Send(string method, string url, string body, out int status, string origin = null)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method; request.Proxy = null;
        if (method == "POST") request.Headers["Origin"] = origin ?? new Uri(url).GetLeftPart(UriPartial.Authority);
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        // HttpWebRequest throws on 4xx and 5xx, and the response that the exception carries is
        // read like a success; failures with no response at all, such as a refused connection,
        // still throw.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException error) when (error.Response != null) { response = (HttpWebResponse)error.Response; }
        using (response) using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            status = (int)response.StatusCode;
            return reader.ReadToEnd();
        }
    }

    // Waits up to a minute for a server to answer the address, then answers the body.
    internal static string WaitFor(string url)
    {
        int status;
        for (int tries = 0; ; tries++)
        {
            // Only WebException is retried, and only while tries is under 300, at 200 ms apart,
            // which is about one minute; the 301st failure propagates to the caller.
            try { return Send("GET", url, null, out status); }
            catch (WebException) when (tries < 300) { Thread.Sleep(200); }
        }
    }

    [Fact]
    public void ServesTheGameAndRefusesLinksItMayNotOpen()
    {
        int status;
        using (ValgardLocalServer server = new ValgardLocalServer(AppDomain.CurrentDomain.BaseDirectory, 38290))
        {
            server.Start();
            Assert.Contains("<title>Вальгрейм</title>", Send("GET", "http://127.0.0.1:38290/", null, out status));
            Assert.Equal(200, status);
            Send("GET", "http://127.0.0.1:38290/missing.js", null, out status);
            Assert.Equal(404, status);
            // Both links must be refused with 400 and the message as the body, which is what the
            // server's catch makes from an exception's message.
            foreach (string link in new[] { "ftp://valgreim.example/", "javascript:alert(1)" })
            {
                Assert.Equal("Не удалось открыть ссылку.", Send("POST", "http://127.0.0.1:38290/desktop/open", "{\"url\":\"" + link + "\"}", out status));
                Assert.Equal(400, status);
            }
            // A well-formed https link sent from another origin must be stopped by the origin
            // check with 403.
            Send("POST", "http://127.0.0.1:38290/desktop/open", "{\"url\":\"https://valgreim.example/\"}", out status, "https://elsewhere.example");
            Assert.Equal(403, status);
            server.Stop();
            Assert.False(server.Running);
        }
    }
}
