using Microsoft.AspNetCore.Http;

namespace CallaVia.Studio.Services.LocalNetwork;

public sealed partial class RecordingFileServer
{
    private const int PageSize = 500;
    private const int MaximumOffset = 100_000;

    /// <summary>
    /// GET and HEAD only: "?asset=" serves an embedded page asset; a folder path renders its
    /// listing; a file path sends the file. Nothing outside the shared root, and no linked entry,
    /// is ever served.
    /// </summary>
    private async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["Cache-Control"] = "no-store";
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
        {
            response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }

        if (request.Query.TryGetValue("asset", out var asset))
        {
            await ServeAssetAsync(context, asset.ToString()).ConfigureAwait(false);
            return;
        }

        var root = _root;
        var rawPath = request.Path.Value ?? "/";
        var segments = rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (root.Length == 0 || segments.Any(static segment =>
                segment is "." or ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var fullPath = Path.GetFullPath(Path.Combine([root, .. segments]));
        if (!string.Equals(fullPath, root, PathComparison) &&
            !fullPath.StartsWith(root + Path.DirectorySeparatorChar, PathComparison))
        {
            response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        try
        {
            if (Directory.Exists(fullPath))
            {
                RejectLinks(fullPath);
                // Folder pages must end with "/" so their relative links resolve inside them.
                if (!rawPath.EndsWith('/'))
                {
                    response.Redirect(rawPath + "/" + request.QueryString, permanent: false);
                    return;
                }
                var offset = int.TryParse(request.Query["offset"], out var requested)
                    ? Math.Clamp(requested, 0, MaximumOffset)
                    : 0;
                var entries = new DirectoryInfo(fullPath).EnumerateFileSystemInfos()
                    .Where(static entry => (entry.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) == 0)
                    .Skip(offset)
                    .Take(PageSize + 1)
                    .ToArray();
                var page = System.Text.Encoding.UTF8.GetBytes(RecordingFileListing.Render(segments, entries, offset));
                response.ContentType = "text/html; charset=utf-8";
                response.ContentLength = page.Length;
                if (!HttpMethods.IsHead(request.Method))
                    await response.Body.WriteAsync(page, context.RequestAborted).ConfigureAwait(false);
                return;
            }

            if (!File.Exists(fullPath))
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            RejectLinks(fullPath);
            var file = new FileInfo(fullPath);
            response.ContentType = "application/octet-stream";
            response.ContentLength = file.Length;
            if (!HttpMethods.IsHead(request.Method))
                await response.SendFileAsync(fullPath, context.RequestAborted).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            response.StatusCode = StatusCodes.Status403Forbidden;
        }
        catch (Exception exception) when (exception is IOException && !response.HasStarted)
        {
            response.StatusCode = StatusCodes.Status404NotFound;
        }
    }
}
