using System.Text;

namespace torveDex.Api;

/// <summary>
/// Generic extension to capture a raw JSON body in a 
/// minimal API controlled setup.
/// 
/// *Not* Controller based API model binding
/// </summary>
public static class HttpRequestExtensions
{
    /// <summary>
    /// Returns the body of a HTTP request. 
    /// reads the content and resets the seek.
    /// </summary>
    public static async Task<string> GetRawBodyAsync(
        this HttpRequest request,
        Encoding? encoding = null)
    {
        // Buffering lets the body be rewound and read again, so later readers still see the whole
        // request.
        if (!request.Body.CanSeek)
        {
            request.EnableBuffering();
        }

        request.Body.Position = 0;

        // leaveOpen is true, so disposing the reader leaves the request body open for the rest of
        // the pipeline.
        var reader = new StreamReader(request.Body, encoding ?? Encoding.UTF8, true, -1, true);

        try
        {
            string body = await reader.ReadToEndAsync().ConfigureAwait(false);
            // Rewind again so any later reader starts from the beginning.
            request.Body.Position = 0;

            return body;
        }finally
        {
            reader.Dispose();
        }
    }
}
