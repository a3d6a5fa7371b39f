/*
 * Starts the stub server and the built CLI as child processes and collects each run's exit code,
 * stdout and stderr. Repo finds the repository and the build outputs. Stub owns one stub process
 * on two fresh ports and launches CLI runs wired to it through environment variables.
 * PortalFixture holds one Stub plus a home folder that ran setup once, shared by every test class
 * in the "portal" collection. Parallel test runs are off for the whole assembly, so runs against
 * the shared stub never overlap.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaveLio.Cli.Tests;

/// <summary>
/// Runs the built pelvora and the Portal stand-in as processes, the way a user runs them.
/// </summary>
internal static class Repo
{
    /// <summary>
    /// Walks up from the test binary folder to the first ancestor that contains a stubs directory,
    /// so the tests must run from inside the repository tree.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Read from the test assembly's own build configuration, so Output points at binaries built
    /// the same way. For example, Output("src", "pelvora.dll") gives
    /// Root/src/bin/Debug/net10.0/pelvora.dll in a Debug build.
    /// </summary>
    private static readonly string Configuration =
        typeof(Repo).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;

    public static string Output(string project, string dll) =>
        Path.Combine(Root, project, "bin", Configuration, "net10.0", dll);

    public static string TempDir()
    {
        // A GUID in "N" form makes each folder unique. The shown code never deletes these folders.
        var dir = Path.Combine(Path.GetTempPath(), "pelvora-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

internal sealed record CliResult(int ExitCode, string Out, string Err)
{
    public string All => Out + Err;
}

/// <summary>One running Portal stand-in, on free ports, with its certificate in a temp folder.</summary>
internal sealed class Stub : IDisposable
{
    private readonly Process _process;

    public Stub(params string[] extra)
    {
        Port = FreePort();
        ProxyPort = FreePort();
        CertFile = Path.Combine(Repo.TempDir(), "stub.pem");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Repo.Output("stubs/PortalStub", "PortalStub.dll"), "--port", $"{Port}", "--proxy-port", $"{ProxyPort}", "--cert-out", CertFile }.Concat(extra))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Blocks until the stub writes its first stdout line, so the constructor returns only
        // after that point.
        _process.StandardOutput.ReadLine();
    }

    public int Port { get; }
    public int ProxyPort { get; }
    public string CertFile { get; }
    public string Address => $"localhost:{Port}";

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick an unused port. The listener is then stopped so the
        // number can be handed to another process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Runs pelvora with its state under <paramref name="home"/>, trusting this stub, the
    /// browser stand-in first on PATH and the release site behind this stub's relay.
    /// </summary>
    public CliResult Run(string home, params string[] args) => RunWith(home, null, new(), args);

    public CliResult RunWith(string home, string? stdin, Dictionary<string, string?> env, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            WorkingDirectory = home,
        };
        start.ArgumentList.Add(Repo.Output("src", "pelvora.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Each setting below replaces the inherited value. The env loop afterwards can override or
        // remove them again: a null value deletes the variable, which is how the update tests
        // re-enable the automatic check.
        start.Environment["XDG_CONFIG_HOME"] = home;
        start.Environment["SSL_CERT_FILE"] = CertFile;
        // The ':' separator assumes a Unix PATH. The stubs folder goes first so its executables
        // are found before system ones.
        start.Environment["PATH"] = Path.Combine(Repo.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        start.Environment["HTTPS_PROXY"] = $"http://127.0.0.1:{ProxyPort}";
        // HTTPS traffic goes through the stub's proxy port, while localhost calls reach the stub
        // directly.
        start.Environment["NO_PROXY"] = "localhost,127.0.0.1";
        start.Environment["PELVORA_CLI_NO_UPDATE_CHECK"] = "1";
        start.Environment.Remove("SUDO_USER");
        foreach (var (key, value) in env)
        {
            if (value is null) start.Environment.Remove(key);
            else start.Environment[key] = value;
        }

        using var process = Process.Start(start)!;
        // Both output streams are drained asynchronously before stdin is written, so a child that
        // fills one pipe cannot stall the test while it is still writing. Closing stdin gives the
        // child end of input.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(stdin ?? "");
        process.StandardInput.Close();
        // After two minutes the whole process tree is killed, and the result is built from
        // whatever output was read.
        if (!process.WaitForExit(120_000)) process.Kill(true);
        return new CliResult(process.ExitCode, output.Result, error.Result);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}

/// <summary>
/// The shared stand-in (release v9.9.9) and a state folder signed in to it through `setup`.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    /// <summary>
    /// One stub and one home serve the whole collection, so jobs started and values saved by one
    /// test stay visible to later tests.
    /// </summary>
    internal Stub Stub { get; } = new("--release-tag", "v9.9.9");
    internal string Home { get; } = Repo.TempDir();
    internal CliResult Setup { get; }

    public PortalFixture()
    {
        // setup runs once here. Its result is kept but not checked by this class.
        Setup = Stub.Run(Home, "setup", "--portal", Stub.Address);
    }

    internal CliResult Run(params string[] args) => Stub.Run(Home, args);

    public void Dispose() => Stub.Dispose();
}

[CollectionDefinition("portal")]
public sealed class PortalCollection : ICollectionFixture<PortalFixture>;

/// <summary>Writes a one-sheet .xlsx: numbers as numbers, everything else as inline text.</summary>
internal static class Workbook
{
    public static string Write(string path, params object?[][] rows)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
        }

        const string ns = "http://schemas.openxmlformats.org/";
        Add("[Content_Types].xml", $"<Types xmlns=\"{ns}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Add("_rels/.rels", $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{ns}officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Add("xl/workbook.xml", $"<workbook xmlns=\"{ns}spreadsheetml/2006/main\" xmlns:r=\"{ns}officeDocument/2006/relationships\"><sheets><sheet name=\"KPIs\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
        Add("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{ns}officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        // Rows and columns are zero-based in the lambdas and one-based in references, so row 0,
        // column 1 becomes B1. 'A' + c only yields letters for the first 26 columns.
        var sheet = string.Concat(rows.Select((row, r) => $"<row r=\"{r + 1}\">" + string.Concat(row.Select((cell, c) =>
        {
            var reference = $"{(char)('A' + c)}{r + 1}";
            // Null cells are left out. Only double, int and decimal are written as numbers, using
            // invariant culture so 1.5 is never written as 1,5. Anything else, including long,
            // becomes HTML-encoded inline text.
            return cell switch
            {
                null => "",
                double or int or decimal => $"<c r=\"{reference}\"><v>{Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture)}</v></c>",
                _ => $"<c r=\"{reference}\" t=\"inlineStr\"><is><t>{WebUtility.HtmlEncode(cell.ToString())}</t></is></c>",
            };
        })) + "</row>"));
        Add("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}spreadsheetml/2006/main\"><sheetData>{sheet}</sheetData></worksheet>");
        return path;
    }
}
