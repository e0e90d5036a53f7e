// Stand-in for the two servers the program names: the content server (library.example and
// library.vendor.example) and the accounts server (accounts.example), answering proxy-form
// requests on 127.0.0.1, and https ones through CONNECT on a second port. Its certificate for
// those names is made at each start and written to the file that the setting CERT_FILE names,
// for the program to trust. Content comes from content/catalog.json and content/files; accounts
// (each with a picture, content/profile_pic.png until one is uploaded) live in the file that the
// setting ACCOUNTS_FILE names, or in memory while it runs without it.
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var certificate = Certificate("library.example", "library.vendor.example", "accounts.example");
File.WriteAllText(Environment.GetEnvironmentVariable("CERT_FILE")!, certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 0);
    kestrel.Listen(IPAddress.Loopback, 0, listen =>
    {
        listen.Use(next => async connection => { if (await Connected(connection.Transport)) await next(connection); });
        listen.UseHttps(certificate);
    });
});
var app = builder.Build();
var content = Path.Combine(AppContext.BaseDirectory, "content");
var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(content, "catalog.json")))!.AsArray().Select(n => n!.AsObject()).ToList();

IResult Page(IEnumerable<JsonObject> items)
{
    var results = new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray());
    return Results.Json(new JsonObject { ["count"] = results.Count, ["next"] = null, ["previous"] = null, ["results"] = results });
}

bool Holds(JsonObject item, string field, string q) => field switch
{
    "name" => item["displayName"]?.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) == true,
    "description" => item["description"]?.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) == true,
    "author" => item["creator"]?.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) == true,
    "tag" => item["tags"]?.AsArray().Any(t => t!.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)) == true,
    _ => false
};

app.MapMethods("/", new[] { "GET", "HEAD" }, () => Results.Ok());
app.MapGet("/active-items/", () => Page(catalog.Where(i => (bool)i["active"]!)));
app.MapGet("/search/", (string? q, string? field) =>
    Page(catalog.Where(i => (bool)i["active"]! && (field ?? "").Split(',').Any(f => Holds(i, f, q ?? "")))));
app.MapGet("/browserItem/{id}", (string id) =>
    catalog.FirstOrDefault(i => (string?)i["id"] == id) is { } item ? Results.Json(item) : Results.NotFound());
app.MapMethods("/files/{name}", new[] { "GET", "HEAD" }, async (HttpContext ctx, string name) =>
{
    var path = Path.Combine(content, "files", Path.GetFileName(name));
    if (!File.Exists(path)) { ctx.Response.StatusCode = 404; return; }
    var bytes = await File.ReadAllBytesAsync(path);
    ctx.Response.ContentLength = bytes.Length;
    ctx.Response.Headers.ETag = "\"" + Convert.ToHexStringLower(MD5.HashData(bytes)) + "\"";
    if (HttpMethods.IsGet(ctx.Request.Method)) await ctx.Response.Body.WriteAsync(bytes);
});

// Accounts: a csrftoken from token/ must come back as X-CSRFToken with the matching cookie, and
// the calls that carry the session need a live sessionid.
var tokens = new ConcurrentDictionary<string, bool>();
var sessions = new ConcurrentDictionary<string, string>();
var accountsFile = Environment.GetEnvironmentVariable("ACCOUNTS_FILE");
var fields = new JsonSerializerOptions { IncludeFields = true };
var users = !string.IsNullOrEmpty(accountsFile) && File.Exists(accountsFile)
    ? JsonSerializer.Deserialize<ConcurrentDictionary<string, User>>(File.ReadAllText(accountsFile), fields)!
    : new ConcurrentDictionary<string, User>();
var defaultPic = File.ReadAllBytes(Path.Combine(content, "profile_pic.png"));
IResult Saved(string status)
{
    if (!string.IsNullOrEmpty(accountsFile))
        lock (users) File.WriteAllText(accountsFile, JsonSerializer.Serialize(users, fields));
    return Status(status);
}
IResult Status(string status) => Results.Json(new { status });

string? Cookie(HttpRequest request, string name) =>
    (request.Headers.Cookie.ToString()).Split(';').Select(c => c.Trim().Split('=', 2))
        .FirstOrDefault(c => c.Length == 2 && c[0] == name)?[1];

User? SessionUser(HttpRequest request) =>
    Cookie(request, "sessionid") is { } id && sessions.TryGetValue(id, out var name) && users.TryGetValue(name, out var user) ? user : null;

var accounts = app.MapGroup("/accounts").AddEndpointFilter(async (ctx, next) =>
{
    var request = ctx.HttpContext.Request;
    if (request.Path.Value!.EndsWith("/token/")) return await next(ctx);
    var token = request.Headers["X-CSRFToken"].ToString();
    if (token == "" || token != Cookie(request, "csrftoken") || !tokens.ContainsKey(token)) return Results.StatusCode(403);
    var open = new[] { "/register/", "/login/", "/reset_passwd/" };
    if (!open.Any(p => request.Path.Value!.EndsWith(p)) && SessionUser(request) == null) return Results.StatusCode(403);
    return await next(ctx);
});

accounts.MapGet("/token/", (HttpResponse response) =>
{
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    tokens[token] = true;
    response.Headers.Append("Set-Cookie", "csrftoken=" + token + "; Path=/");
    return Status("success");
});
accounts.MapPost("/register/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string name = form["username"]!, email = form["email"]!;
    if (users.ContainsKey(name)) return Status("duplicate_username");
    if (users.Values.Any(u => u.Email == email)) return Status("duplicate_email");
    users[name] = new User { Name = name, Password = form["password"]!, Email = email, DisplayName = form["display_name"].ToString(), Pic = defaultPic, PicName = "profile_pic.png" };
    return Saved("success");
});
accounts.MapPost("/login/", async (HttpRequest request, HttpResponse response) =>
{
    var form = await request.ReadFormAsync();
    if (!users.TryGetValue(form["username"].ToString(), out var user) || user.Password != form["password"]) return Status("invalid_credentials");
    var session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    sessions[session] = user.Name;
    response.Headers.Append("Set-Cookie", "sessionid=" + session + "; HttpOnly; Path=/");
    return Status("success");
});
accounts.MapPost("/logout/", (HttpRequest request) =>
{
    sessions.TryRemove(Cookie(request, "sessionid")!, out _);
    return Status("success");
});
accounts.MapGet("/profile/", (HttpRequest request) =>
{
    var user = SessionUser(request)!;
    return Results.Json(new { display_name = user.DisplayName, email = user.Email, bio = user.Bio, profile_pic = "/media/" + user.PicName });
});
accounts.MapPost("/profile/", async (HttpRequest request) =>
{
    var user = SessionUser(request)!;
    var form = await request.ReadFormAsync();
    if (form.ContainsKey("display_name")) user.DisplayName = form["display_name"]!;
    if (form.ContainsKey("email")) user.Email = form["email"]!;
    if (form.ContainsKey("bio")) user.Bio = form["bio"]!;
    if (form.Files["profile_pic"] is { } file)
    {
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        user.Pic = stream.ToArray();
        user.PicName = file.FileName;
    }
    return Saved("success");
});
accounts.MapGet("/profile_pic/", (HttpRequest request) => Results.Bytes(SessionUser(request)!.Pic, "image/png"));
accounts.MapPost("/reset_passwd/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return users.Values.Any(u => u.Email == form["email"]) ? Status("success") : Status("invalid_credentials");
});
accounts.MapPost("/change_passwd/", async (HttpRequest request) =>
{
    var user = SessionUser(request)!;
    var form = await request.ReadFormAsync();
    if (user.Password != form["old_password"]) return Status("invalid_credentials");
    user.Password = form["new_password"]!;
    return Saved("success");
});
accounts.MapDelete("/delete/", (HttpRequest request) =>
{
    var user = SessionUser(request)!;
    users.TryRemove(user.Name, out _);
    foreach (var s in sessions.Where(s => s.Value == user.Name)) sessions.TryRemove(s.Key, out _);
    return Saved("success");
});

app.Run();

static X509Certificate2 Certificate(params string[] names)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + names[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var alternativeNames = new SubjectAlternativeNameBuilder();
    foreach (var name in names) alternativeNames.AddDnsName(name);
    request.CertificateExtensions.Add(alternativeNames.Build());
    return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
}

// Reads the proxy's CONNECT request and answers it; what follows on the connection is TLS.
static async Task<bool> Connected(IDuplexPipe transport)
{
    while (true)
    {
        var read = await transport.Input.ReadAsync();
        if (HeaderEnd(read.Buffer) is { } end)
        {
            transport.Input.AdvanceTo(end);
            await transport.Output.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            return true;
        }
        transport.Input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
        if (read.IsCompleted) return false;
    }
}

static SequencePosition? HeaderEnd(ReadOnlySequence<byte> buffer)
{
    var reader = new SequenceReader<byte>(buffer);
    return reader.TryReadTo(out ReadOnlySequence<byte> _, "\r\n\r\n"u8) ? reader.Position : null;
}

class User
{
    public string Name = "", Password = "", Email = "", DisplayName = "", Bio = "", PicName = "";
    public byte[] Pic = [];
}
