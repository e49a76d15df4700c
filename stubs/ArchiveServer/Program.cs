// Replacement for the data-archive web server that MainPage talks to: serves the sensors of an archive
// file (one point a line: name,timestamp,value) and stores the files sent to it, under /ENLIGHT/.
// Settings (arguments or environment): urls (default http://127.0.0.1:80), Archive (the archive
// file), Files (the files folder).
using System.Globalization;
using System.Xml.Serialization;
using LanraTix.DataArchiving;

WebApplication app = WebApplication.Create(args);
string archive = app.Configuration["Archive"] ?? Path.Combine(AppContext.BaseDirectory, "archive.csv");
string files = Directory.CreateDirectory(app.Configuration["Files"] ?? Path.Combine(AppContext.BaseDirectory, "files")).FullName;
RouteGroupBuilder enlight = app.MapGroup("/ENLIGHT");

// Summaries and data are computed from the archive file at each request.
IEnumerable<Point> Read() => File.ReadLines(archive).Where(l => l.Length > 0).Select(l => l.Split(','))
    .Select(p => new Point(p[0], DateTime.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture)));

// NaN values count as points but take no part in the minimum and maximum.
Sensor Summary(IGrouping<string, Point> points)
{
    IEnumerable<double> values = points.Select(p => p.Value).Where(v => !double.IsNaN(v));
    return new Sensor
    {
        Name = points.Key,
        MinimumTimestamp = points.Min(p => p.Time),
        MaximumTimestamp = points.Max(p => p.Time),
        MinimumValue = values.Min(),
        MaximumValue = values.Max(),
        NumberOfPoints = points.Count()
    };
}

IResult Xml<T>(T value)
{
    MemoryStream stream = new MemoryStream();
    new XmlSerializer(typeof(T)).Serialize(stream, value);
    return Results.Bytes(stream.ToArray(), "text/xml; charset=utf-8");
}

enlight.MapGet("Archive/Sensors", (string filter) => Xml(Read().GroupBy(p => p.Name)
    .Where(g => filter == null || g.Key.Contains(filter, StringComparison.OrdinalIgnoreCase)).Select(Summary).ToArray()));

enlight.MapGet("Archive/Sensors/{name}", (string name) =>
    Read().Where(p => p.Name == name).GroupBy(p => p.Name).Select(Summary).FirstOrDefault() is Sensor sensor ? Xml(sensor) : Results.NotFound());

// The Int64 ticks of every delta-th point with start <= time <= stop, followed by their values.
enlight.MapGet("Archive/Sensors/{name}/data", (string name, string start, string stop, double delta) =>
{
    int step = Math.Max(1, (int)Math.Floor(delta));
    List<Point> points = Read().Where(p => p.Name == name
        && (start == null || p.Time >= DateTime.Parse(start))
        && (stop == null || p.Time <= DateTime.Parse(stop))).Where((p, i) => i % step == 0).ToList();
    return Xml(points.SelectMany(p => BitConverter.GetBytes(p.Time.Ticks)).Concat(points.SelectMany(p => BitConverter.GetBytes(p.Value))).ToArray());
});

async Task<IResult> Store(string name, HttpRequest request, bool replace)
{
    string path = Path.Combine(files, name);
    if (File.Exists(path) != replace)
        return replace ? Results.NotFound() : Results.Conflict();
    using FileStream file = File.Create(path);
    await request.Body.CopyToAsync(file);
    return Results.Ok();
}

enlight.MapPost("Files/{name}", (string name, HttpRequest request) => Store(name, request, false));
enlight.MapPut("Files/{name}", (string name, HttpRequest request) => Store(name, request, true));
enlight.MapDelete("Files/{name}", (string name) =>
{
    string path = Path.Combine(files, name);
    if (!File.Exists(path))
        return Results.NotFound();
    File.Delete(path);
    return Results.Ok();
});

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:80");

record Point(string Name, DateTime Time, double Value);
