/*
 * Integration tests for a running peer. The fixture starts the already-built peer as a child
 * `dotnet run` process on loopback, with a loopback broadcast address. It captures the peer's
 * standard output into a locked buffer and blocks until both the TCP server and the HTTP listener
 * report they are ready. xUnit shares one fixture across all PeerTests, so every test talks to the
 * same process: over UDP and TCP on port 9876, over HTTP on port 5000, and by reading its log.
 * Log-watching tests record the buffer length first and search only text written after it, because
 * earlier tests leave lines behind.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Alpha4.Tests;

/// <summary>Starts the built peer once, as the README's start command does, on loopback.</summary>
public class PeerFixture : IDisposable
{
    public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5000") };
    private readonly Process _process;
    private readonly StringBuilder _output = new StringBuilder();

    public PeerFixture()
    {
        // Climbs five folders from the test build output (the usual bin/configuration/framework
        // layout) to the repository root, then into src.
        string src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
        // With --no-build the project must already be built, or a stale build runs.
        var start = new ProcessStartInfo("dotnet", $"run --no-build --project \"{src}\" --urls http://127.0.0.1:5000") { RedirectStandardOutput = true };
        start.Environment["BROADCAST_ADDRESS"] = "127.255.255.255";
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        _process = Process.Start(start)!;
        // Output lines arrive on another thread while tests read Output, so both sides lock the
        // same builder; the null that ends the stream appends an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        var started = Stopwatch.StartNew();
        // Both markers are required; a 60-second wait or an early exit fails with everything the
        // peer printed.
        while (!(Output.Contains("TCP Server is running") && Output.Contains("Now listening on")))
        {
            if (started.Elapsed > TimeSpan.FromSeconds(60) || _process.HasExited)
                throw new Exception("the peer did not start:\n" + Output);
            Thread.Sleep(200);
        }
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Threads of the peer itself, the child that dotnet run starts (Linux).</summary>
    public int AppThreads => Process.GetProcessById(int.Parse(Directory.GetDirectories($"/proc/{_process.Id}/task")
        .Select(task => File.ReadAllText(task + "/children").Trim()).First(children => children != "").Split(' ')[0])).Threads.Count;

    public void Dispose()
    {
        // dotnet run starts the peer as a child process, so killing only the launcher would leave
        // the peer holding its ports.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}

public class PeerTests : IClassFixture<PeerFixture>
{
    private readonly PeerFixture _peer;

    public PeerTests(PeerFixture peer) => _peer = peer;

    [Fact]
    public void UdpHelloIsAnsweredAndItsSenderRecorded()
    {
        // Port 0 picks a free local port; the exact endpoint is later matched in the peer's log.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // After 5 seconds without an answer, Receive throws instead of blocking the test run.
        udp.Client.ReceiveTimeout = 5000;
        byte[] hello = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"test-peer\"}");
        udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, 9876));
        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
        byte[] answer = udp.Receive(ref from);

        Assert.Equal("{\"status\":\"ok\",\"peer_id\":\"garrivan-peer1\"}", Encoding.ASCII.GetString(answer));
        // The peer logs on its own schedule, so the check polls for up to 5 seconds.
        Assert.True(SpinWait.SpinUntil(() => _peer.Output.Contains($"Received broadcast from {udp.Client.LocalEndPoint}"), 5000), _peer.Output);
    }

    [Fact]
    public async Task TcpHelloIsAnsweredWithTheHistoryThatGetMessagesReturns()
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, 9876);
        using var stream = tcp.GetStream();
        byte[] hello = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"test-peer\"}");
        await stream.WriteAsync(hello);
        // Reading to the end only returns once the peer closes the connection after answering.
        string history = await new StreamReader(stream, Encoding.ASCII).ReadToEndAsync();

        Assert.Equal("ok", (string?)JsonNode.Parse(history)!["status"]);
        // Exact string equality, so the TCP answer and GET /messages must serialize the same
        // history in the same way.
        Assert.Equal(history, await _peer.Http.GetStringAsync("/messages"));
    }

    [Fact]
    public async Task SendMessageWithoutMessageIsRefused()
    {
        var response = await _peer.Http.PostAsync("/sendMessage", null);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public void PeerBroadcastsEveryFiveSecondsAndSendsTcpHelloToWhoAnswers()
    {
        int from = _peer.Output.Length;
        // Splitting on the marker yields n+1 pieces for n occurrences.
        int Broadcasts() => _peer.Output.Substring(from).Split("--- Sending data to broadcast ---").Length - 1;
        // 7 seconds covers one five-second interval plus startup slack.
        Assert.True(SpinWait.SpinUntil(() => Broadcasts() >= 1, 7000), _peer.Output.Substring(from));
        Thread.Sleep(1000);
        // The baseline is taken after the first round has had a second to settle.
        int threads = _peer.AppThreads;
        Assert.True(SpinWait.SpinUntil(() => Broadcasts() >= 3, 12000), _peer.Output.Substring(from));
        Thread.Sleep(1000);
        string window = _peer.Output.Substring(from);

        int firstBroadcast = window.IndexOf("--- Sending data to broadcast ---");
        // The TCP hello must appear after the first broadcast, not in earlier output.
        Assert.Contains("Received Tcp: Line 116 {\"command\":\"hello\"", window.Substring(firstBroadcast));
        // the threads that wait for answers to one round end before the next rounds: they do not pile up
        Assert.True(_peer.AppThreads < threads + 9, $"{threads} threads, then {_peer.AppThreads}");
    }

    [Fact]
    public async Task SentMessagesReachThisPeerAndStandSideBySide()
    {
        // The GUID keeps the text unique across runs; the second message adds quotes, a backslash
        // and non-ASCII characters to exercise escaping.
        string first = "first words " + new string('a', 600) + Guid.NewGuid().ToString("N");
        string second = "second \"quoted\" words \\ \u00e9t\u00e9 " + new string('b', 600) + Guid.NewGuid().ToString("N");

        Assert.True((await _peer.Http.PostAsync("/sendMessage?message=" + Uri.EscapeDataString(first), null)).IsSuccessStatusCode);
        await WaitForMessages(first);
        Assert.True((await _peer.Http.PostAsync("/sendMessage?message=" + Uri.EscapeDataString(second), null)).IsSuccessStatusCode);
        await WaitForMessages(first, second);
        // the next history fetch, longer than one read, keeps both
        int from = _peer.Output.Length;
        // Returns -1 until a hello start marker after `from` is followed by its end marker,
        // meaning one full history fetch happened.
        int Fetched() { int hello = _peer.Output.IndexOf("Sending TCP Hello...", from); return hello > 0 ? _peer.Output.IndexOf("TEST END TCP Hello...", hello) : -1; }
        Assert.True(SpinWait.SpinUntil(() => Fetched() > 0, 7000), _peer.Output.Substring(from));
        JsonObject messages = await WaitForMessages(first, second);

        // History keys must parse as 64-bit integers.
        foreach (var entry in messages.Where(m => (string?)m.Value!["message"] == first || (string?)m.Value!["message"] == second))
            Assert.True(long.TryParse(entry.Key, out _), entry.Key);
    }

    [Fact]
    public async Task SwaggerUiOpens()
    {
        string page = await _peer.Http.GetStringAsync("/swagger/index.html");

        Assert.Contains("swagger-ui", page);
    }

    /// <summary>
    /// Polls /messages every 200 ms until every text is present, failing the test after 5 seconds;
    /// returns the last messages object.
    /// </summary>
    private async Task<JsonObject> WaitForMessages(params string[] texts)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            JsonObject messages = JsonNode.Parse(await _peer.Http.GetStringAsync("/messages"))!["messages"]!.AsObject();
            if (texts.All(text => messages.Any(m => (string?)m.Value!["message"] == text)))
                return messages;
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(5), "not in the history: " + messages.ToJsonString());
            await Task.Delay(200);
        }
    }
}
