// Stand-in for the server that UploadTdpToServer talks to, which cannot be had here. It serves only
// what the tool calls: sign-in with a session cookie, model (TDP) and experience uploads, and the
// listings. Users, projects, process configurations and formats come from data.json beside it (or
// the file that --Data names); uploads are kept in the folder that --Store names ("store" by
// default), each with its form data in .info/NAME.json beside it.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--Store DIR] [--Data FILE]
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddResponseCompression();
var app = builder.Build();
app.UseResponseCompression();

var data = JsonNode.Parse(File.ReadAllText(app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
var store = Path.GetFullPath(app.Configuration["Store"] ?? "store");
var sessions = new ConcurrentDictionary<string, JsonNode>();

JsonNode SignedInUser(HttpContext ctx) =>
    ctx.Request.Cookies.TryGetValue("sid", out var sid) && sessions.TryGetValue(sid, out var user) ? user : null;

JsonNode Project(string id) => data["projects"].AsArray().FirstOrDefault(p => p["id"].ToString() == id);

bool CanWrite(JsonNode project, JsonNode user) =>
    project["writers"].AsArray().Any(w => w.ToString() == user["id"].ToString());

IResult Error(int status, string message) =>
    Results.Json(new JsonObject { ["files"] = new JsonArray(new JsonObject { ["errorMsg"] = message }) }, statusCode: status);

int ModelCount(string folder) =>
    Directory.Exists(Path.Combine(store, folder)) ? Directory.GetFiles(Path.Combine(store, folder)).Count(f => !f.EndsWith(".part")) : 0;

IResult Xml(XElement root) => Results.Content(root.ToString(), "application/xml");

// Stores the form's file in store/folder: whole, or one chunk at the offset its Content-Range gives.
async Task<IResult> Store(HttpContext ctx, IFormCollection form, string folder)
{
    var file = form.Files["files[]"];
    if (file == null)
        return Error(400, "No file in part files[]");
    var name = Path.GetFileName(file.FileName);
    Directory.CreateDirectory(Path.Combine(store, folder, ".info"));
    var path = Path.Combine(store, folder, name);

    long received = file.Length;
    bool complete = true;
    var range = Regex.Match(ctx.Request.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\d+)$");
    if (range.Success)
    {
        long from = long.Parse(range.Groups[1].Value), to = long.Parse(range.Groups[2].Value), total = long.Parse(range.Groups[3].Value);
        using (var part = new FileStream(path + ".part", FileMode.OpenOrCreate, FileAccess.Write))
        {
            part.Seek(from, SeekOrigin.Begin);
            await file.CopyToAsync(part);
        }
        received = to + 1;
        complete = received == total;
        if (complete)
            File.Move(path + ".part", path, true);
    }
    else
    {
        using (var whole = File.Create(path))
            await file.CopyToAsync(whole);
    }

    var info = new JsonObject { ["file"] = name, ["size"] = received, ["folder"] = folder, ["complete"] = complete };
    foreach (var field in form)
        info[field.Key] = string.Join(",", field.Value.ToArray());
    if (complete)
        File.WriteAllText(Path.Combine(store, folder, ".info", name + ".json"), info.ToJsonString());
    return Results.Json(new JsonObject { ["files"] = new JsonArray(info) });
}

app.MapGet("/", () => "Ready");

app.MapPost("/signin", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var user = data["users"].AsArray().FirstOrDefault(u =>
        string.Equals(u["email"].ToString(), form["Email"], StringComparison.OrdinalIgnoreCase) && u["password"].ToString() == form["Password"]);
    if (user == null)
        return Results.Text("Sign-in failed: wrong email or password");
    var sid = Guid.NewGuid().ToString("N");
    sessions[sid] = user;
    ctx.Response.Headers.Append("Set-Cookie", $"sid={sid}; expires={DateTime.UtcNow.AddDays(1):R}; path=/");
    return Results.Text("Signed in");
});

app.MapPost("/models/upload", async (HttpContext ctx) =>
{
    var user = SignedInUser(ctx);
    if (user == null)
        return Results.Unauthorized();
    var form = await ctx.Request.ReadFormAsync();
    string folder = form["UploadFolder"], userId = form["UploadToUser"], projectId = form["UploadToProject"];
    switch (folder?.ToLowerInvariant())
    {
        case "self":
            return await Store(ctx, form, "users/" + user["id"]);
        case "common":
            return await Store(ctx, form, "common");
        case "user":
            if (!data["users"].AsArray().Any(u => u["id"].ToString() == userId))
                return Error(400, $"User '{userId}' not found");
            return await Store(ctx, form, "users/" + userId);
        case "project":
            var project = Project(projectId);
            if (project == null)
                return Error(403, $"Project '{projectId}' does not exist");
            if (!CanWrite(project, user))
                return Error(403, $"You may not write to project '{project["name"]}'");
            return await Store(ctx, form, "projects/" + projectId);
        default:
            return Error(400, $"Unknown upload folder '{folder}'");
    }
});

app.MapPost("/Experiences", async (HttpContext ctx) =>
{
    if (SignedInUser(ctx) == null)
        return Results.Unauthorized();
    return await Store(ctx, await ctx.Request.ReadFormAsync(), "experiences");
});

app.MapGet("/FileConversion/TpmProcessConfigs", (HttpContext ctx) =>
{
    if (SignedInUser(ctx) == null)
        return Results.Unauthorized();
    return Xml(new XElement("ArrayOfTpmProcessConfiguration", data["processConfigs"].AsArray().Select(c =>
        new XElement("TpmProcessConfiguration",
            new XElement("Id", c["id"]), new XElement("Name", c["name"]),
            new XElement("Description", c["description"]), new XElement("OptionsString", c["options"])))));
});

app.MapGet("/Projects", (HttpContext ctx, bool? includeCommon, bool? includeUser, string permission) =>
{
    var user = SignedInUser(ctx);
    if (user == null)
        return Results.Unauthorized();
    XElement Listed(object id, object name, object description, string folder, bool canWrite, string folderType) =>
        new XElement("Project", new XElement("Id", id), new XElement("Name", name), new XElement("Description", description),
            new XElement("ModelCount", ModelCount(folder)), new XElement("Permission", canWrite ? "ReadWrite" : "Read"),
            new XElement("FolderType", folderType));

    var listed = new List<XElement>();
    if (includeCommon == true)
        listed.Add(Listed(0, "Common", "Models shared with everyone", "common", true, "Common"));
    if (includeUser == true)
        listed.Add(Listed(user["id"], user["email"], "Your own models", "users/" + user["id"], true, "User"));
    listed.AddRange(data["projects"].AsArray().Select(p =>
        Listed(p["id"], p["name"], p["description"], "projects/" + p["id"], CanWrite(p, user), "Project")));
    if (permission == "ReadWrite")
        listed.RemoveAll(p => (string)p.Element("Permission") != "ReadWrite");
    return Xml(new XElement("ArrayOfProject", listed));
});

IResult Formats(HttpContext ctx, string kind) => SignedInUser(ctx) == null ? Results.Unauthorized() :
    Xml(new XElement(kind, data[char.ToLowerInvariant(kind[0]) + kind.Substring(1)].AsArray().Select(f =>
        new XElement("Format", new XElement("Name", f["name"]), new XElement("Description", f["description"])))));

app.MapGet("/FileConversion/InputFormats", (HttpContext ctx) => Formats(ctx, "InputFormats"));
app.MapGet("/FileConversion/OutputFormats", (HttpContext ctx) => Formats(ctx, "OutputFormats"));

app.Run();
