// Stand-in for the three translation services the program calls (MyMemory's /get, Google's
// /translate_a/single and LibreTranslate's /translate), which can't be reached from here. No
// machine translation can be had either, so the translation of q into a target is "[target] q",
// computed from each request. Started with --quota=N it answers MyMemory's quotaFinished once N
// characters are translated; with --apikey=K LibreTranslate requests without K get 403.
// start.sh makes the certificate, points the services' host names here and starts it.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var quota = app.Configuration.GetValue<int?>("quota");
var apiKey = app.Configuration["apikey"];
var used = 0;
var quotaLock = new object();

static string Translate(string q, string target) => "[" + target + "] " + q;

app.MapGet("/get", (string q, string langpair) =>
{
    lock (quotaLock)
    {
        if (quota is not null && used >= quota)
            return Results.Json(new { responseData = new { translatedText = "FREE QUOTA USED UP FOR TODAY" }, quotaFinished = true });
        used += q.Length;
    }
    var target = langpair.Split('|').Last();
    return Results.Json(new { responseData = new { translatedText = Translate(q, target) }, quotaFinished = false });
});

app.MapGet("/translate_a/single", (string sl, string tl, string q) =>
    Results.Json(new[] { new[] { new[] { Translate(q, tl), q } } }));

app.MapPost("/translate", async (HttpRequest request) =>
{
    using var doc = await JsonDocument.ParseAsync(request.Body);
    var root = doc.RootElement;
    var key = root.TryGetProperty("api_key", out var k) ? k.GetString() : null;
    if (!string.IsNullOrEmpty(apiKey) && key != apiKey)
        return Results.Json(new { error = "Invalid API key" }, statusCode: 403);
    return Results.Json(new { translatedText = Translate(root.GetProperty("q").GetString() ?? "", root.GetProperty("target").GetString() ?? "") });
});

app.Run();
