// A stand-in for the hub web service, not the hub itself: it answers the launcher's requests for
// its catalogue, the files of its repository, sign-in and the server tracker from the files in
// data/, so that the launcher runs without the real hub. Tokens last only while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

string data = Path.Combine(app.Environment.ContentRootPath, "data");
string repository = Path.GetFullPath(Path.Combine(data, "repository")) + Path.DirectorySeparatorChar;
var tokens = new ConcurrentDictionary<string, string>();

JsonNode ReadData(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, file)))!;
IResult Envelope(JsonNode node, string status = "OK") => Results.Json(new JsonObject { ["Status"] = status, ["Data"] = node });

// The catalogue file has no hash or size: both are taken from the repository's files on each call.
app.MapGet("/api/cloud/filemanager/getclouddata", () =>
{
    try
    {
        JsonNode catalogue = ReadData("catalogue.json");
        foreach (string list in new[] { "AssetGroups", "ClientGroups", "ModGroups", "OtherGroups" })
            foreach (JsonNode? asset in catalogue[list]!.AsArray().SelectMany(group => group!["Assets"]!.AsArray()))
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(repository, (string)asset!["path_remote"]!, (string)asset["name"]!));
                asset["hash"] = Convert.ToHexStringLower(MD5.HashData(bytes));
                asset["size"] = bytes.Length;
            }
        return Envelope(catalogue);
    }
    catch (Exception ex)
    {
        return Envelope(new JsonObject { ["Error"] = "Cannot read the catalogue: " + ex.Message }, "ERROR");
    }
});

app.MapGet("/apps/cloud/repository/{**path}", (string path) =>
{
    string file = Path.GetFullPath(Path.Combine(repository, path));
    return file.StartsWith(repository) && File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

app.MapPost("/api/core/auth/login", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    string name = form["name"].ToString();
    if (ReadData("users.json")[name] is JsonNode password && (string?)password == form["password"])
    {
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        tokens[token] = name;
        return Results.Json(new { Name = name, Token = token });
    }
    return Results.Json(new { Error = "Wrong name or password" });
});

app.MapPost("/api/core/auth/authcheck", async (HttpRequest request) =>
    tokens.TryGetValue((await request.ReadFormAsync())["token"].ToString(), out string? name)
        ? Results.Json(new { Name = name })
        : Results.Json(new { Error = "Unknown token" }));

app.MapGet("/api/server/tracker/gettrackerdata", () => Envelope(ReadData("tracker.json")));

app.Run(app.Configuration["urls"] ?? "http://localhost:5080");
