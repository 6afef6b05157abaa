using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Ipc;

namespace Belvafen.Agent.Tests;

/// <summary>
/// The stand-in backend and the service started as the README starts them, each run with its own
/// port, data folder, widget folder and pipe.
/// </summary>
internal sealed partial class AgentRun : IAsyncDisposable
{
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd('/'));
    private static readonly string Repo = Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
    private static readonly string Config = Output.Parent!.Name;

    private readonly HttpClient _http = new();
    private readonly List<Process> _processes = [];

    public string Root { get; } = CoreRulesTests.TempDir();
    public string Instance { get; } = "t" + Guid.NewGuid().ToString("N")[..8];
    public string Backend { get; private set; } = "";
    public string DataDirectory => Path.Combine(Root, "data");
    public string WidgetFolder => Path.Combine(Root, "share", "Belvafen-" + Instance);

    /// <summary>Starts the stand-in backend (unless a URL is given) and the service.</summary>
    public static async Task<AgentRun> StartAsync(string? backend = null)
    {
        var run = new AgentRun();
        if (backend is null)
        {
            var port = FreePort();
            run.Backend = $"http://127.0.0.1:{port}/";
            run.Start(Path.Combine(Repo, "stubs", "Backend"), "Belvafen.Stub.Backend.dll", [], "--urls", run.Backend);
            await Until(async () => (await run._http.GetAsync(run.Backend + "stub/state")).IsSuccessStatusCode);
        }
        else
            run.Backend = backend;

        run.Start(Path.Combine(Repo, "Belvafen.Agent.Service"), "Belvafen.Agent.Service.dll", new()
        {
            ["HOME"] = run.Root,
            ["XDG_DATA_HOME"] = Path.Combine(run.Root, "share"),
            ["BELVAFEN_INSTANCE"] = run.Instance,
            ["BELVAFEN_Agent__BackendBaseUrl"] = run.Backend,
            ["BELVAFEN_Agent__DataDirectory"] = run.DataDirectory,
            ["BELVAFEN_Agent__HeartbeatSeconds"] = "15",
        });
        await Until(async () => await run.StatusAsync() is not null);
        return run;
    }

    /// <summary>One pipe request, its reply line as the service wrote it.</summary>
    public Task<string?> AskAsync(PipeProtocol.Request request) =>
        AgentPipeClient.ExchangeAsync("Belvafen.Agent." + Instance, request, TimeSpan.FromSeconds(5), CancellationToken.None);

    public async Task<AgentStatus?> StatusAsync() =>
        await AskAsync(new(PipeProtocol.RequestTypes.Status)) is { } line ? PipeProtocol.DeserializeStatus(line) : null;

    public async Task<PipeProtocol.EnrollAck> EnrollAsync(string email, string memberId) =>
        PipeProtocol.DeserializeAck((await AskAsync(new(PipeProtocol.RequestTypes.Enroll, email, memberId)))!)!;

    /// <summary>The status once <paramref name="done"/> holds for it.</summary>
    public async Task<AgentStatus> WaitForAsync(Func<AgentStatus, bool> done, int seconds = 20)
    {
        AgentStatus? status = null;
        await Until(async () => (status = await StatusAsync()) is { } s && done(s), seconds);
        return status!;
    }

    /// <summary>A call to the stand-in's own routes, as an office admin would make it.</summary>
    public async Task<JsonNode?> StubAsync(HttpMethod method, string route, object? body = null)
    {
        using var request = new HttpRequestMessage(method, Backend + "stub/" + route)
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        using var response = await _http.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, $"{method} stub/{route}: {response.StatusCode}");
        return response.StatusCode == HttpStatusCode.NoContent ? null : JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private void Start(string project, string dll, Dictionary<string, string> env, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.Combine(project, "bin", Config, "net10.0"),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(dll);
        foreach (var a in args) info.ArgumentList.Add(a);
        foreach (var (k, v) in env) info.Environment[k] = v;
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private static async Task Until(Func<Task<bool>> done, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (await done()) return;
            }
            catch (HttpRequestException)
            {
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("gave up waiting");
            await Task.Delay(200);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var process in _processes)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            process.Dispose();
        }
        _http.Dispose();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
