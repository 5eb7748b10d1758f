/*
 * Sends one command, which must be one of five allowed words, over a local named pipe to a service
 * and prints its one-line reply. The exit code gives the outcome: 2 for bad usage, 4 if the pipe
 * can't be reached or read, 1 if the reply holds a quoted "Error", and 0 otherwise.
 */
using System.IO.Pipes;
using System.Text;

internal static class PortGuardAgent
{
    internal static async Task<int> Main(string[] args)
    {
        if (args.Length != 1 || !new[] { "status", "block", "allow", "rotate-token", "reload-config" }.Contains(args[0]))
        {
            Console.Error.WriteLine("Usage: PortGuardAgent.exe status|block|allow|rotate-token|reload-config");
            return 2;
        }

        try
        {
            await using var pipe = new NamedPipeClientStream(".", "PortGuardAgent.Control.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits at most 5000 milliseconds; a timeout throws and exits 4.
            await pipe.ConnectAsync(5000);
            using var reader = new StreamReader(pipe, new UTF8Encoding(false));
            // AutoFlush sends the command at once, before the client blocks on the reply.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteLineAsync(args[0]);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // A null reply (service closed the pipe without answering) and a reply not arriving
            // within 90 seconds both throw and exit 4.
            var response = await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("The service closed the pipe without replying.");
            Console.WriteLine(response);
            // The match ignores case and can fall anywhere in the reply, so a quoted "error" value
            // also gives 1.
            return response.Contains("\"Error\"", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Cannot contact PortGuardAgent service: " + exception.Message);
            return 4;
        }
    }
}
