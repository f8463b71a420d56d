/*
 * Runs StorageClient against a small in-process HTTP server on loopback. The server keeps uploaded
 * file records in a dictionary and answers the upload, list and delete routes. The test uploads
 * one file, lists it, then deletes it twice. The second delete gets 404, so the client must report
 * false, and the final list must come back empty.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CallaVia.Storage.Client;
using Xunit;

namespace CallaVia.Studio.Tests.StorageClient;

public class StorageClientTests
{
    [Fact]
    public async Task UploadsListsAndDeletesAgainstTheServer()
    {
        // Binding to port 0 makes the OS pick a free port. The probe is stopped right away so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseAddress = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseAddress);
        listener.Start();

        var files = new Dictionary<Guid, object>();
        // The server loop runs on a background task and handles one request at a time until the
        // listener stops.
        var server = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes the pending GetContextAsync throw, and either
                // exception ends the loop quietly.
                try { context = await listener.GetContextAsync(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                var request = context.Request;
                var path = request.Url!.AbsolutePath;
                object? body = null;
                if (request.HttpMethod == "POST" && path == "/api/storage/upload")
                {
                    using var reader = new StreamReader(request.InputStream);
                    var form = await reader.ReadToEndAsync();
                    var id = Guid.NewGuid();
                    // The multipart body is not parsed. The fake only checks for the file name and
                    // the "hello" text, so the reply claims notes.txt with 5 bytes only when both
                    // appear.
                    body = new { id, originalFileName = form.Contains("filename=notes.txt") ? "notes.txt" : "?", sizeBytes = form.Contains("hello") ? 5 : 0 };
                    files[id] = body;
                }
                else if (request.HttpMethod == "GET" && path == "/api/files")
                {
                    body = files.Values.ToList();
                }
                else if (request.HttpMethod == "DELETE" && path.StartsWith("/api/storage/"))
                {
                    // The file id is the path segment after the prefix. The reply is 204 when a
                    // record was removed and 404 when none exists.
                    context.Response.StatusCode = files.Remove(Guid.Parse(path["/api/storage/".Length..])) ? 204 : 404;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                // Only upload and list replies carry a JSON body. Delete and unknown routes send
                // just a status code.
                if (body is not null)
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                // Closing the response sends it to the client. Without this the client would wait
                // for a reply that never ends.
                context.Response.Close();
            }
        });

        using var http = new HttpClient { BaseAddress = new Uri(baseAddress) };
        var client = new CallaVia.Storage.Client.StorageClient(http);

        var upload = await client.UploadFileAsync("notes.txt", "text/plain", new MemoryStream(Encoding.UTF8.GetBytes("hello")));
        Assert.True(upload.Success, upload.ErrorMessage);
        Assert.Equal("notes.txt", upload.File!.OriginalFileName);
        Assert.Equal(5, upload.File.SizeBytes);

        var listed = Assert.Single(await client.GetFilesAsync());
        Assert.Equal(upload.File.Id, listed.Id);

        Assert.True(await client.DeleteFileAsync(listed.Id));
        // The same id was already removed, so the server answers 404 and the client is expected to
        // return false.
        Assert.False(await client.DeleteFileAsync(listed.Id));
        Assert.Empty(await client.GetFilesAsync());

        // Stopping the listener ends the server loop, and awaiting the task surfaces any exception
        // it raised.
        listener.Stop();
        await server;
    }
}
