// Stand-in for Rackspace, so that DataEraser runs here: identity v2.0 and Cloud Servers are plain
// stand-ins, Cloud Files a small working store of object names and sizes. The users, their containers
// and servers come from the JSON file given last on the command line and are kept in memory.
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args[..^1]);
var users = JsonSerializer.Deserialize<Dictionary<String, User>>(File.ReadAllText(args[^1]));
var tokens = new Dictionary<String, String>();

User Caller(HttpContext ctx) => tokens.GetValueOrDefault(ctx.Request.Headers["X-Auth-Token"].ToString()) is String name ? users[name] : null;

IResult Access(HttpContext ctx, String name)
{
    var user = users[name];
    // Tokens made here stay valid for as long as the process runs; Rackspace identity tokens
    // expire.
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = name;
    var root = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    var regions = user.files.Keys.Append(user.region).Distinct();
    return Results.Json(new { access = new {
        token = new { id = token, tenant = new { id = user.tenant } },
        user = new Dictionary<String, String> { ["name"] = name, ["RAX-AUTH:defaultRegion"] = user.region },
        serviceCatalog = new[] {
            new { name = "cloudFiles", endpoints = regions.Select(r => new { region = r, publicURL = $"{root}/files/{r}/{user.tenant}" }) },
            new { name = "cloudServersOpenStack", endpoints = regions.Select(r => new { region = r, publicURL = $"{root}/v2/{r}/{user.tenant}" }) } } } });
}

app.MapPost("/v2.0/tokens", (HttpContext ctx, JsonNode body) => {
    var creds = body["auth"]["passwordCredentials"];
    var name = (String)creds["username"];
    if (!users.TryGetValue(name, out var user) || user.password != (String)creds["password"]) return Results.Unauthorized();
    return user.disabled ? Results.StatusCode(403) : Access(ctx, name);
});

app.MapPost("/v2.0/RAX-AUTH/impersonation-tokens", (HttpContext ctx, JsonNode body) => {
    var caller = Caller(ctx);
    if (caller == null) return Results.Unauthorized();
    var name = (String)body["RAX-AUTH:impersonation"]["user"]["username"];
    if (!caller.admin) return Results.StatusCode(403);
    if (!users.TryGetValue(name, out var user)) return Results.NotFound();
    return user.disabled ? Results.StatusCode(403) : Access(ctx, name);
});

// the caller's containers in a region; null when the token is not of that tenant
Dictionary<String, Dictionary<String, long>> Files(HttpContext ctx, String region, String tenant)
{
    var user = Caller(ctx);
    if (user?.tenant != tenant) return null;
    return user.files.TryGetValue(region, out var files) ? files : user.files[region] = new();
}

app.MapMethods("/files/{region}/{tenant}", ["HEAD"], (HttpContext ctx, String region, String tenant) => {
    var files = Files(ctx, region, tenant);
    if (files == null) return Results.Unauthorized();
    ctx.Response.Headers["X-Account-Container-Count"] = files.Count.ToString();
    return Results.NoContent();
});

app.MapMethods("/files/{region}/{tenant}/{container}", ["HEAD", "GET", "DELETE"], (HttpContext ctx, String region, String tenant, String container) => {
    var files = Files(ctx, region, tenant);
    if (files == null) return Results.Unauthorized();
    if (!files.TryGetValue(container, out var objects)) return Results.NotFound();
    // Returns all names at once in insertion order, whereas Cloud Files sorts a listing and
    // returns at most 10,000 names per request.
    if (ctx.Request.Method == "GET") return Results.Text(String.Concat(objects.Keys.Select(o => o + "\n")));
    if (ctx.Request.Method == "HEAD") {
        ctx.Response.Headers["X-Container-Bytes-Used"] = objects.Values.Sum().ToString();
        return Results.NoContent();
    }
    if (objects.Count > 0) return Results.Conflict();
    files.Remove(container);
    return Results.NoContent();
});

app.MapDelete("/files/{region}/{tenant}/{container}/{obj}", (HttpContext ctx, String region, String tenant, String container, String obj) => {
    var files = Files(ctx, region, tenant);
    if (files == null) return Results.Unauthorized();
    return files.GetValueOrDefault(container)?.Remove(obj) == true ? Results.NoContent() : Results.NotFound();
});

app.MapGet("/v2/{region}/{tenant}/servers/{id}", (HttpContext ctx, String tenant, String id) => {
    var user = Caller(ctx);
    if (user?.tenant != tenant) return Results.Unauthorized();
    // Answers 200 with no body, whereas Cloud Servers answers with the server's JSON.
    return user.servers.Contains(id) ? Results.Ok() : Results.NotFound();
});

app.Run();

class User
{
    public String password {get; set;}
    public String tenant {get; set;}
    public String region {get; set;}
    public Boolean admin {get; set;}
    public Boolean disabled {get; set;}
    public List<String> servers {get; set;} = new();
    public Dictionary<String, Dictionary<String, Dictionary<String, long>>> files {get; set;} = new();
}
