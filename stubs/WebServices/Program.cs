// Stand-in web services: `dotnet run --project stubs/WebServices -- PORT` serves them on
// http://127.0.0.1:PORT/; set CAMERAFX_WEB to that address for the app. Uploads are written under
// CAMERAFX_UPLOADS (default "uploads" under the working folder).
namespace WebServices;

static class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
        var server = new Server(port, Environment.GetEnvironmentVariable("CAMERAFX_UPLOADS") ?? "uploads");
        server.Start();
        Console.WriteLine("web stand-in on " + server.Address + "; set CAMERAFX_WEB=" + server.Address);
        Thread.Sleep(Timeout.Infinite);
    }
}
