// Stand-in for a HashiCorp Vault server, which no registry serves: the KV version 2 engine only, secrets kept in
// memory, every request's X-Vault-Token or Authorization: Bearer header checked against the token it was started
// with (the setting Token).
using System.Collections.Concurrent;
using System.Text.Json;

VaultServer.Create(args).Run();

public static class VaultServer
{
    private record Version(JsonElement Data, string CreatedTime);

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var token = app.Configuration["Token"];
        var secrets = new ConcurrentDictionary<string, List<Version>>();
        var notFound = Results.Json(new { errors = Array.Empty<string>() }, statusCode: 404);

        app.Use((context, next) => context.Request.Headers["X-Vault-Token"] == token || context.Request.Headers.Authorization == "Bearer " + token
            ? next(context)
            : Results.Json(new { errors = new[] { "permission denied" } }, statusCode: 403).ExecuteAsync(context));

        app.MapMethods("/v1/{mount}/data/{**path}", ["POST", "PUT"], async (string mount, string path, HttpRequest request) =>
        {
            var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            var versions = secrets.GetOrAdd(mount + "/" + path, _ => []);
            lock (versions)
            {
                // A body without a data property makes GetProperty throw here, so the request
                // fails with a server error. Vault answers such a write with a 400 error instead.
                versions.Add(new Version(body.GetProperty("data").Clone(), DateTime.UtcNow.ToString("O")));
                return Results.Json(new { data = Metadata(versions.Count, versions[^1]) });
            }
        });

        app.MapGet("/v1/{mount}/data/{**path}", (string mount, string path, int? version) =>
        {
            if (!secrets.TryGetValue(mount + "/" + path, out var versions))
            {
                return notFound;
            }
            lock (versions)
            {
                var number = version is null or 0 ? versions.Count : version.Value;
                return number < 1 || number > versions.Count
                    ? notFound
                    : Results.Json(new { data = new { data = versions[number - 1].Data, metadata = Metadata(number, versions[number - 1]) } });
            }
        });

        app.MapGet("/v1/{mount}/metadata/{**path}", (string mount, string path) =>
        {
            if (!secrets.TryGetValue(mount + "/" + path, out var versions))
            {
                return notFound;
            }
            lock (versions)
            {
                // This stub keeps every version and always reports oldest_version as 1. Vault's KV
                // version 2 engine prunes versions beyond its max_versions setting, which is ten
                // by default.
                return Results.Json(new
                {
                    data = new
                    {
                        current_version = versions.Count,
                        oldest_version = 1,
                        versions = Enumerable.Range(1, versions.Count).ToDictionary(n => n.ToString(), n => Metadata(n, versions[n - 1])),
                    },
                });
            }
        });

        return app;
    }

    private static object Metadata(int number, Version version) =>
        new { created_time = version.CreatedTime, deletion_time = "", destroyed = false, version = number };
}
