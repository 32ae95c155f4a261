/*
 * Discovers peers and exchanges chat messages with them over UDP and TCP port 9876. GetInstance
 * returns one shared instance and builds the hello and reply payloads from PeerId. SendData
 * broadcasts a hello and starts the TCP server thread. It then loops reading UDP hellos, recording
 * each sender in _ipEndPoints and answering it. About every five seconds it broadcasts again and
 * starts ten threads, each of which waits for one UDP reply and then sends that peer a TCP hello.
 * The TCP server returns the Messages history and first stores any incoming new_message.
 * SendHelloTcp replaces the history with the peer's copy, and SendTcp sends a new message to every
 * recorded endpoint.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alpha4;

namespace Alpha4;

public class TcpudpChat
{
    
    public UdpClient udpServer { get; set; } = new UdpClient();
    public UdpClient udpBroadcast { get; set; } = new UdpClient();
    /// <summary>
    /// Bound to UDP port 9876 when the instance is built, so every incoming hello is read from this
    /// socket in SendData.
    /// </summary>
    public UdpClient udpListener { get; set; } = new UdpClient(9876);
    /// <summary>
    /// Each Receive in SendData overwrites this with the sender's address and port, which the reply
    /// then targets.
    /// </summary>
    public IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 9876);
    
    public static string PeerId { get; set; } = "garrivan-peer1";
    /// <summary>
    /// Parsed with IPAddress.Parse at each broadcast, so a malformed environment value throws
    /// there.
    /// </summary>
    public static string BroadcastAddress { get; set; } = Environment.GetEnvironmentVariable("BROADCAST_ADDRESS") ?? "172.31.255.255";
    /// <summary>
    /// Both payloads are rebuilt from PeerId on every GetInstance call, so a changed PeerId takes
    /// effect only after the next call.
    /// </summary>
    private static byte[] discoveryResponse;
    private static byte[] discoveryBroadcast;
    private static TcpudpChat singletonInstance = null;
        
        
        
        
        
    public static TcpudpChat GetInstance()
    {
        if (singletonInstance == null)
        {
            singletonInstance = new TcpudpChat();
        }

        // The doubled braces emit a literal brace; for PeerId "p1" this yields
        // {"status":"ok","peer_id":"p1"}.
        discoveryResponse = Encoding.ASCII.GetBytes($"{{\"status\":\"ok\",\"peer_id\":\"" + PeerId + "\"}");
        discoveryBroadcast = Encoding.ASCII.GetBytes($"{{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
        return singletonInstance;
    }
        
    public void Discover()
    {
        try
        {
            SendData();
        }
        catch(Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
    }
        

    /// <summary>
    /// Runs until an exception escapes the inner try; the loop has no other exit.
    /// </summary>
    public void SendData()
    {
        try
        {
            //set broadcast enable
            // Sending UDP broadcast
            udpBroadcast.EnableBroadcast = true;
            // With this timeout, Receive throws when no peer sends, so the loop still reaches the
            // rebroadcast check while idle.
            udpListener.Client.ReceiveTimeout = 5000;
            // Also bounds each waitForBroadcastResponses thread, which reads from this socket.
            udpBroadcast.Client.ReceiveTimeout = 5000;
            udpBroadcast.Send(discoveryBroadcast,discoveryBroadcast.Length,
                new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876));
          
            // StartServer blocks on AcceptTcpClient, so it needs its own thread.
            Thread worker = new Thread(() => {
                StartServer();
            });
        
            worker.Start();

            var stopwatch = new Stopwatch();
            stopwatch.Start();
        
            while (true)
            {
                //lets start a server and if messages are coming from other devices lets just respond

                try
                {
                    //wait for a response
                    Console.WriteLine("Waiting for broadcast");
                    var receivedData = udpListener.Receive(ref remoteIpEndPoint);
                    
                    // IPEndPoint equality compares address and port, so repeated hellos from one
                    // sender are stored once.
                    _ipEndPoints.Add(remoteIpEndPoint);
                    Console.WriteLine($"Received broadcast from {remoteIpEndPoint} :");
                    Console.WriteLine($" {Encoding.ASCII.GetString(receivedData, 0, receivedData.Length)}");
                    //sending response to the other peer back
                    
                    Console.WriteLine("send response");
                    // Sent from the separate unbound udpServer socket rather than the listener.
                    udpServer.Send(discoveryResponse,discoveryResponse.Length, remoteIpEndPoint);
                    
                    Console.WriteLine($"Found: {_ipEndPoints.Count()} Endpoints");
                }
                catch(Exception e)
                {
                    // Receive timeouts land here and the loop carries on.
                    Console.WriteLine($"timeout: {e}");
                }

                    // Checked only after each receive or timeout, so with the 5000 ms receive
                    // timeout, idle rebroadcasts come roughly 5 to 10 seconds apart.
                    if (stopwatch.ElapsedMilliseconds > 5000)
                    {
                        
                        Console.WriteLine($"--- Sending data to broadcast ---");
                        Console.WriteLine($"{discoveryBroadcast} Line 68");
                        udpBroadcast.Send(discoveryBroadcast,discoveryBroadcast.Length,
                            new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876));

                        // Each thread reads one datagram from udpBroadcast, so at most ten replies
                        // per round get a TCP hello. A thread with no reply ends after 5000 ms,
                        // and the timeout exception stays in its unawaited task.
                        int numProcessors = 10;
                        var threads = new Thread[numProcessors];
                        
                        for(int i =0; i < numProcessors ; i++)
                        {
                            threads[i] = new Thread(() => {
                                waitForBroadcastResponses();
                            });
                            threads[i].Start();
                        }
                        
                        stopwatch.Restart();
                    }
            }
        }
        catch(Exception e)
        {
            // Any exception outside the inner try, such as one from a rebroadcast, ends discovery
            // here.
            Console.WriteLine($"Error sending or receiving data: {e}");
        }
    }
    
    private async Task waitForBroadcastResponses()
    {
        // wait for response 
        IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876);
        // Receive replaces the initial endpoint with the actual sender's, and that sender is the
        // one greeted over TCP.
        byte[] receivedData = udpBroadcast.Receive(ref remoteIpEndPoint);
        Console.WriteLine($"Received on Status from {remoteIpEndPoint} : {Encoding.ASCII.GetString(receivedData, 0, receivedData.Length)} Line 74");
                                    
        SendHelloTcp(remoteIpEndPoint);
    }
    
    /// <summary>
    /// Accepts TCP clients on port 9876 in a blocking loop.
    /// </summary>
    public async Task StartServer()
    {
        try
        {
            TcpListener listener = new TcpListener(IPAddress.Any, 9876);
            listener.Start();
            Console.WriteLine($" TCP Server is running... Line 96");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Console.WriteLine($"----------------------- TCP Client connected...  TCP Server is running... Line 102 ");
                // Not awaited: handling runs until its first pending read, then the loop returns
                // to accepting.
                HandleClientAsync(client);
            }
        } catch(Exception e)
        {
            Console.WriteLine($"TCP Server error : {e}");
            throw;
        }
        
    }

    /// <summary>
    /// Treats one connection as one request and answers with the full history.
    /// </summary>
    public async Task HandleClientAsync(TcpClient client)
    {
        using var stream = client.GetStream();
        byte[] buffer = new byte[1024];

        // A single read of up to 1024 bytes is taken as the whole request.
        int recvBytes = await stream.ReadAsync(buffer, 0, buffer.Length);
        Console.WriteLine($"Waiting for TCP data... Line 113 ");

        string receivedMessage = Encoding.ASCII.GetString(buffer, 0, recvBytes);
       
        Console.WriteLine($"Received Tcp: Line 116 " + receivedMessage);

        try
        {
            JsonNode received = JsonNode.Parse(receivedMessage);
            // Any other command, such as hello, only gets the current history back.
            if ((string)received["command"] == "new_message")
            {
                JsonNode history = JsonNode.Parse(Messages.Value);
                // Keyed by message_id, so a repeated id replaces the earlier text; id "1700" with
                // message "hi" becomes "1700":{"message":"hi"}.
                history["messages"][(string)received["message_id"]] = new JsonObject { ["message"] = (string)received["message"] };
                Messages.Value = history.ToJsonString();
            }
            byte[] response = Encoding.ASCII.GetBytes(Messages.Value);
        
            Console.WriteLine($"**********TCP data sent status ok**********");
            await stream.WriteAsync(response, 0, response.Length);
            
        } catch(Exception e)
        {
            Console.WriteLine(e);
            // The rethrow ends up in the unawaited task.
            throw;
        }
    }
    
    /// <summary>
    /// Sending Hello Message back to the remote Peer Client
    /// </summary>
    public async Task SendHelloTcp(IPEndPoint sendRemoteIpEndPoint)
    {
        Console.WriteLine($"{sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port}");
        // The endpoint came from a UDP reply, so its port is replaced with the TCP port. The
        // change is made on the caller's object.
        sendRemoteIpEndPoint.Port = 9876;
        
        Console.WriteLine($"Sending TCP Hello...");
        var tcpClient = new TcpClient();
        try
        {
            tcpClient.Connect(sendRemoteIpEndPoint);
            
            using var stream = tcpClient.GetStream();
            byte[] response = Encoding.ASCII.GetBytes($"{{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
         
            Console.WriteLine("#############TCP Hello Sent###########");
            await stream.WriteAsync(response, 0, response.Length);
            
            byte[] buffer = new byte[1024];
            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            string receivedMessage = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            // Reads until the peer closes the connection and ReadAsync returns 0, joining
            // histories longer than one buffer.
            while (bytesRead > 0)
            {
                bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                receivedMessage += Encoding.ASCII.GetString(buffer, 0, bytesRead);
            }
            
            Console.WriteLine(receivedMessage);
            // Throws if the reply is not JSON with a messages object, which skips the assignment
            // below and keeps the local history.
            JsonNode.Parse(receivedMessage)["messages"].AsObject();
            // Replaces the local history wholesale with the peer's instead of merging it.
            Messages.Value = receivedMessage;

        }
        catch(Exception e)
        {
            // Failures are only logged, and the method still completes.
            Console.WriteLine($"ERROR TCP Hello... {sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port} ");
        }
        
       
        
        Console.WriteLine($"TEST END TCP Hello...");
    }

    public async Task SendTcp(string message)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        long unixTimestampMilliseconds = now.ToUnixTimeMilliseconds();

        // message_id is the current Unix time in milliseconds, such as 1700000000000.
        // JsonSerializer.Serialize quotes and escapes the text, so hi becomes "hi".
        byte[] response = Encoding.ASCII.GetBytes($"{{\"command\":\"new_message\",\"message_id\":\"" + unixTimestampMilliseconds + "\",\"message\":" + JsonSerializer.Serialize(message) + "}");
        
        Console.WriteLine($"**********TCP data message privin zprava garrivan**********");
        // Iterates a copy taken here, so endpoints added during sending are not part of this
        // round.
        foreach (IPEndPoint endpoint in _ipEndPoints.ToList())
        {
            using var tcpClient = new TcpClient();
            try
            {
                // Uses the TCP port 9876, not the UDP source port stored with the endpoint.
                tcpClient.Connect(endpoint.Address, 9876);
                using var stream = tcpClient.GetStream();
                await stream.WriteAsync(response, 0, response.Length);
                byte[] buffer = new byte[1024];
                // One read of the peer's reply, which HandleClientAsync makes its full history;
                // the reply is only logged.
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                string receivedMessage = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                Console.WriteLine("Received: " + receivedMessage);
            } catch(Exception e)
            {
                // A failing peer is logged and the loop moves on to the next one.
                Console.WriteLine(e);
            }
        }
    }
    
    
    
    /* DISCOVERY */
    private static HashSet<IPEndPoint> _ipEndPoints = new HashSet<IPEndPoint>();
    
  
}
