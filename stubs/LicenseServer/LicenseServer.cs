/*
 * Stand-in for the licence server, which cannot be had. It answers every request with 403
 * Forbidden, so no licence is ever granted. Start it with the address that the program's
 * license-server.txt preference names, e.g.
 *   dotnet run --project stubs/LicenseServer -- http://localhost:5080/
 */
using System.Net;

public static class LicenseServer
{
    public static HttpListener Start(string prefix)
    {
        HttpListener listener = new();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
            }
        });
        return listener;
    }

    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
        using HttpListener listener = Start(prefix);
        Console.WriteLine("Refusing every licence request at " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }
}
