/*
 * Starts peer discovery on a background thread, then hosts an HTTP API. GET /messages returns the
 * stored history JSON, and POST /sendMessage hands the text to SendTcp for every discovered peer.
 */
using Alpha4;
using System.Net.Sockets;

internal class Program {
    private static void Main(string[] args)
    {
        Thread worker = new Thread(() => {
            Console.WriteLine("Starting UDP Discovery");
            TcpudpChat tcpudp = TcpudpChat.GetInstance();
            Console.WriteLine("Discovering");
            tcpudp.Discover();
        });

        worker.Start();

        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        if (app.Environment.IsDevelopment()) {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();

        app.MapGet("/messages", () => {
            return Messages.Value;
        })
        .WithName("messages")
        .WithOpenApi();

        app.MapPost("/sendMessage", ( string message) => {
            TcpudpChat tcpudpChat = TcpudpChat.GetInstance();
            // Not awaited, so the HTTP reply does not wait for peer delivery.
            tcpudpChat.SendTcp(message);
            return Results.Ok();
        })
        .WithName("sendMessage")
        .WithOpenApi();

        // Listens on port 80 on all interfaces unless a urls setting is configured.
        if (app.Configuration["urls"] == null) app.Urls.Add("http://*:80");

        app.Run();

    }
}
