// Stand-in for the Wonde and Helix (Edge) web APIs, which cannot be reached from here: an HTTP message handler that
// answers their requests from JSON files in a folder. Wonde: wonde/school.json (the school object) and wonde/<list>.json
// (a JSON array each: students, students-pre-admission, employees, groups, classes), served a page at a time as
// per_page and page ask, with meta.pagination (a list file that holds an object is sent as it is). Helix: POST /token issues a bearer token, and helix/<list>.json
// (students, staff, groups) are served whole to requests that carry an issued token. Anything else answers 404.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace SchoolApis;

public class SchoolApiHandler : HttpMessageHandler
{
    private static readonly Regex WondePath = new(@"^/v1\.0/schools/[^/]*(/(students|students-pre-admission|employees|groups|classes))?$");
    private static readonly Regex HelixPath = new(@"^/api/v[12]/school/(students|staff|groups)/\d+$");
    private readonly string _folder;
    private static readonly ConcurrentDictionary<string, bool> _tokens = new();

    public SchoolApiHandler(string folder) => _folder = folder;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri;
        var path = uri.AbsolutePath;
        if (uri.Host.EndsWith("wonde.com") && request.Method == HttpMethod.Get && WondePath.Match(path) is { Success: true } wonde)
        {
            return wonde.Groups[2].Success ? Page(Path.Combine(_folder, "wonde", wonde.Groups[2].Value + ".json"), HttpUtility.ParseQueryString(uri.Query), uri)
                : File(Path.Combine(_folder, "wonde", "school.json"), json => "{\"data\":" + json + "}");
        }
        if (uri.Host == "edgeapi.edgelearning.co.nz" && request.Method == HttpMethod.Post && path == "/token")
        {
            var form = HttpUtility.ParseQueryString(await request.Content.ReadAsStringAsync(cancellationToken));
            if (form["grant_type"] != "school") return Error(HttpStatusCode.BadRequest, "unsupported_grant_type", "grant_type must be school");
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            _tokens[token] = true;
            return Json(HttpStatusCode.OK, JsonSerializer.Serialize(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 1209600, ["schoolno"] = form["schoolno"] }));
        }
        if (uri.Host == "edgeapi.edgelearning.co.nz" && request.Method == HttpMethod.Get && HelixPath.Match(path) is { Success: true } helix)
        {
            if (request.Headers.Authorization?.Scheme != "Bearer" || !_tokens.ContainsKey(request.Headers.Authorization.Parameter ?? string.Empty))
                return Error(HttpStatusCode.Unauthorized, "invalid_token", "The bearer token is missing or was not issued");
            return File(Path.Combine(_folder, "helix", helix.Groups[1].Value + ".json"), json => json);
        }
        return Error(HttpStatusCode.NotFound, "not_found", "No such resource: " + path);
    }

    private static HttpResponseMessage File(string file, Func<string, string> body) =>
        System.IO.File.Exists(file) ? Json(HttpStatusCode.OK, body(System.IO.File.ReadAllText(file))) : Error(HttpStatusCode.NotFound, "not_found", "No such resource");

    /// <summary>One page of a list: per_page records (100 unless asked), page 1 unless asked, and whether more follow.</summary>
    private static HttpResponseMessage Page(string file, System.Collections.Specialized.NameValueCollection query, Uri uri)
    {
        if (!System.IO.File.Exists(file)) return Error(HttpStatusCode.NotFound, "not_found", "No such resource");
        var node = JsonNode.Parse(System.IO.File.ReadAllText(file));
        if (node is JsonObject) return Json(HttpStatusCode.OK, node.ToJsonString());
        var all = node.AsArray();
        int perPage = int.TryParse(query["per_page"], out var pp) && pp > 0 ? pp : 100;
        int page = int.TryParse(query["page"], out var p) && p > 0 ? p : 1;
        var data = new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).Select(n => n?.DeepClone()).ToArray());
        bool more = page * perPage < all.Count;
        string Link(int n) => uri.GetLeftPart(UriPartial.Path) + "?page=" + n;
        var meta = new JsonObject
        {
            ["pagination"] = new JsonObject
            {
                ["next"] = more ? Link(page + 1) : null,
                ["previous"] = page > 1 ? Link(page - 1) : null,
                ["more"] = more,
                ["per_page"] = perPage,
                ["current_page"] = page
            }
        };
        return Json(HttpStatusCode.OK, new JsonObject { ["data"] = data, ["meta"] = meta }.ToJsonString());
    }

    private static HttpResponseMessage Error(HttpStatusCode status, string error, string description) =>
        Json(status, JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }));

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
}
