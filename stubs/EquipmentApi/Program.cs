// Stand-in for the equipment API: a small working replacement that answers Launcher's version status
// request from a folder of release files, and serves those files for download. It is not the real API.
//
// Start: dotnet run --project stubs/EquipmentApi -- --urls http://127.0.0.1:5080 --releases <folder>
// The folder holds one subfolder per softwareType, each release a file named <name>_<version>.<ext>,
// for example 1/Kiosk_1.2.0.0.msi.

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string releases = Path.GetFullPath(app.Configuration["releases"] ?? "releases");

// answers the newest release of the requested softwareType, or 200 with an empty body when there is none
app.MapPost("/api/versionstatus", (SoftwareVersionStatusRequestDTO request, HttpRequest http) =>
{
	string folder = Path.Combine(releases, request.softwareType.ToString());
	var newest = (Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>())
		.Select(path => Release.Parse(path))
		.Where(release => release != null)
		.OrderByDescending(release => release!.Version)
		.FirstOrDefault();
	if (newest == null)
	{
		return Results.Ok();
	}

	string downloadUrl = $"{http.Scheme}://{http.Host}/releases/{request.softwareType}/{Uri.EscapeDataString(newest.FileName)}";
	return Results.Json(new SoftwareVersionDTO(downloadUrl, newest.Name, newest.Version.ToString()));
});

// returns the bytes of one release file, with its Content-Length
app.MapGet("/releases/{softwareType:int}/{fileName}", (int softwareType, string fileName) =>
{
	string path = Path.Combine(releases, softwareType.ToString(), fileName);
	return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();

/// <summary>
/// The request that Launcher posts, as its SoftwareVersionStatusRequestDTO.
/// </summary>
record SoftwareVersionStatusRequestDTO(int softwareType, string? tag, string? version);

/// <summary>
/// The answer that Launcher reads, as its SoftwareVersionDTO.
/// </summary>
record SoftwareVersionDTO(string downloadUrl, string name, string version);

/// <summary>
/// A release file named &lt;name&gt;_&lt;version&gt;.&lt;ext&gt;.
/// </summary>
record Release(string FileName, string Name, Version Version)
{
	public static Release? Parse(string path)
	{
		string fileName = Path.GetFileName(path);
		string stem = Path.GetFileNameWithoutExtension(path);
		int separator = stem.LastIndexOf('_');
		if (separator < 1 || !Version.TryParse(stem.Substring(separator + 1), out Version? version))
		{
			return null;
		}
		return new Release(fileName, stem.Substring(0, separator), version);
	}
}
