using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

public sealed partial class HttpRemote
{
    /// <summary>
    /// Sends an object in pieces: an upload is opened for its id and size (POST …/uploads, answered with its
    /// address in Location), then its bytes go in PATCHes of at most the server's chunk size, each at the offset
    /// the server stands at (Upload-Offset). A piece the server refuses with a conflict or a failure of its own,
    /// or that does not arrive, is resumed from the offset the server then names (HEAD), three times at most
    /// in a row.
    /// </summary>
    private async Task Upload(string id, byte[] bytes)
    {
        var chunk = (await CapabilitiesAsync()).Chunk;
        string url;
        using (var res = await Call(() => new(HttpMethod.Post, _p + "/uploads")
            { Content = JsonBody(new JsonObject { ["id"] = id, ["size"] = bytes.LongLength }) }, anonymous: false))
        {
            if (!res.IsSuccessStatusCode) throw await Error(res);
            url = Absolute(res.Headers.Location?.OriginalString ?? throw new InvalidDataException("The server did not say where the upload goes."));
        }
        long offset = 0;
        var failures = 0;
        // The first piece may be cut shorter (a test seam), so that resuming is what sends the rest.
        var first = FirstPatchLimit;
        while (offset < bytes.Length)
        {
            var at = offset;
            var count = (int)Math.Min(Math.Min(chunk, first ?? chunk), bytes.Length - at);
            first = null;
            try
            {
                using var res = await Call(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Patch, url) { Content = Octets(bytes, (int)at, count, "application/offset+octet-stream") };
                    req.Headers.TryAddWithoutValidation("Upload-Offset", at.ToString(CultureInfo.InvariantCulture));
                    return req;
                }, anonymous: false);
                if (res.IsSuccessStatusCode) { offset = Offset(res) ?? at + count; failures = 0; continue; }
                if ((res.StatusCode != HttpStatusCode.Conflict && (int)res.StatusCode < 500) || ++failures > 3) throw await Error(res);
            }
            catch (HttpRequestException) when (++failures <= 3) { }
            offset = await Where(url);
        }
    }
}
