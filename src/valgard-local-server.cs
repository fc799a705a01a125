using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web;

internal sealed class ValgardLocalServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string assets;
    private readonly string origin;

    internal ValgardLocalServer(string root, int port)
    {
        // Only the archive path is built here. The file is opened anew on each asset request, so a
        // missing or unreadable archive shows up as a 400 on that request rather than at
        // construction.
        assets = Path.Combine(root, "Valgard.assets");
        origin = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(origin + "/");
    }

    internal bool Running { get { return listener.IsListening; } }

    internal void Start()
    {
        listener.Start();
        listener.BeginGetContext(Accept, null);
    }

    internal void Stop() { listener.Stop(); }

    public void Dispose() { listener.Close(); }

    private void Accept(IAsyncResult result)
    {
        HttpListenerContext context = null;
        // EndGetContext throws once Stop or Dispose has shut the listener; the error is swallowed,
        // and the null context makes the method return without answering.
        try { context = listener.EndGetContext(result); } catch (Exception) { }
        // Re-arming before this request is handled lets the next request be accepted while this
        // one is served; once the listener no longer listens this call throws, the error is
        // ignored, and the accept loop ends.
        try { listener.BeginGetContext(Accept, null); } catch (Exception) { }
        if (context == null) return;
        HttpListenerRequest request = context.Request;
        int status = 200;
        string type = "application/json; charset=utf-8";
        byte[] body;
        try
        {
            string path = request.Url.AbsolutePath;
            // The origin check comes first, so every POST, including the open, update and unknown
            // paths, gets 403 when Origin is missing or differs.
            if (request.HttpMethod == "POST" && request.Headers["Origin"] != origin) { status = 403; type = "text/plain; charset=utf-8"; body = Encoding.UTF8.GetBytes("Запрос не со страницы игры."); }
            else if (request.HttpMethod == "POST" && path == "/desktop/open")
            {
                // The whole request body goes through as one unparsed string; if opening throws,
                // the catch below answers 400 with the exception's message.
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) DesktopServices.OpenExternal(reader.ReadToEnd());
                status = 204; body = new byte[0];
            }
            else if (request.HttpMethod == "POST" && path == "/desktop/update")
            {
                DesktopServices.StartUpdate();
                body = Encoding.UTF8.GetBytes(DesktopServices.JsonStatus());
            }
            else if (request.HttpMethod == "GET" && path == "/desktop/status") body = Encoding.UTF8.GetBytes(DesktopServices.JsonStatus());
            else
            {
                // The root maps to index.html; any other path loses its leading slash and has its
                // percent escapes undone, so /js/app%20main.js looks up the entry js/app main.js.
                string name = path == "/" ? "index.html" : Uri.UnescapeDataString(path.Substring(1));
                using (ZipArchive archive = new ZipArchive(File.OpenRead(assets)))
                {
                    ZipArchiveEntry entry = archive.GetEntry(name);
                    if (entry == null) { status = 404; type = "text/plain; charset=utf-8"; body = Encoding.UTF8.GetBytes("Не найдено."); }
                    else
                    {
                        // The content type is chosen from the extension of the entry name.
                        type = MimeMapping.GetMimeMapping(name);
                        using (Stream source = entry.Open()) using (MemoryStream copy = new MemoryStream()) { source.CopyTo(copy); body = copy.ToArray(); }
                    }
                }
            }
        }
        catch (Exception error)
        {
            status = 400; type = "text/plain; charset=utf-8"; body = Encoding.UTF8.GetBytes(error.Message);
        }
        try
        {
            // If the client has gone away, setting or writing the response throws, and the
            // response is aborted instead of closed.
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
        catch (Exception) { context.Response.Abort(); }
    }
}
