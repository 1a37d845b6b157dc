// Stand-in for the race stats page (RaceReporter's address): takes each posted race JSON on
// loopback, appends it as one line to a file and prints it.
// Usage: dotnet run --project stubs/RaceStats [-- PORT [FILE]]   (defaults 8097, race_stats.jsonl)
// Point the game at it with RACE_STATS_URL=http://127.0.0.1:PORT/stats/api/race
using System;
using System.IO;
using System.Net;
using System.Text;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8097;
        string file = Path.GetFullPath(args.Length > 1 ? args[1] : "race_stats.jsonl");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"[RaceStats] listening on http://127.0.0.1:{port}/, keeping races in {file}");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            int status = 405;
            if (ctx.Request.HttpMethod == "POST")
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                body = body.Replace('\r', ' ').Replace('\n', ' ');
                File.AppendAllText(file, body + "\n");
                Console.WriteLine($"[RaceStats] {ctx.Request.Url.AbsolutePath} {body}");
                status = 200;
            }
            ctx.Response.StatusCode = status;
            byte[] reply = Encoding.UTF8.GetBytes(status == 200 ? "{\"ok\":true}" : "");
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }
    }
}
