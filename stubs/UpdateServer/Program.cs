// Stand-in for the XanderAI update server: serves the given version and a zip of the given folder.
// Start: dotnet run --project stubs/UpdateServer -- --urls http://localhost:5000 --version 2 --folder <folder>
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
int version = app.Configuration.GetValue<int>("version");
string folder = app.Configuration["folder"];

app.MapGet("/data", (HttpRequest request) =>
{
    string downloadUrl = $"{request.Scheme}://{request.Host}/update.zip";
    return Results.Json(new { Version = version, DownloadUrl = downloadUrl }, new JsonSerializerOptions());
});

app.MapGet("/update.zip", () =>
{
    using (var zip = new MemoryStream())
    {
        ZipFile.CreateFromDirectory(folder, zip);
        return Results.Bytes(zip.ToArray(), "application/zip");
    }
});

app.Run();
