/*
 * Drives ProtectedAgentEntrypoint.Main and checks its exit codes: 2 for "format" and 4 for
 * "status", both run before this test creates a pipe. For each canned reply it then hosts the
 * named pipe "PortGuardAgent.Control.v1", runs "block", and checks that the command line arrived,
 * that the reply was printed verbatim, and that a Policy reply maps to 0 and an Error reply to 1.
 * Console.Out is restored in finally.
 */
using System.IO.Pipes;

public class CommandLineTests
{
    [Fact]
    public async Task SendsTheCommandPrintsTheReplyAndMapsItToTheExitCode()
    {
        Assert.Equal(2, ProtectedAgentEntrypoint.Main(["format"]));
        Assert.Equal(4, ProtectedAgentEntrypoint.Main(["status"]));
        var console = Console.Out;
        try
        {
            foreach (var (reply, exitCode) in new[] { ("{\"Policy\":\"protected\"}", 0), ("{\"Error\":\"Unsupported command\"}", 1) })
            {
                // A new single-instance server is created each iteration because each one serves
                // exactly one connection, reading one line and writing one reply.
                var server = new NamedPipeServerStream("PortGuardAgent.Control.v1", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                var served = Task.Run(async () =>
                {
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server);
                    using var writer = new StreamWriter(server) { AutoFlush = true };
                    var command = await reader.ReadLineAsync();
                    await writer.WriteLineAsync(reply);
                    return command;
                });
                var output = new StringWriter();
                Console.SetOut(output);
                // Main runs on a worker thread, so the served task and the call proceed
                // concurrently.
                Assert.Equal(exitCode, await Task.Run(() => ProtectedAgentEntrypoint.Main(["block"])));
                Assert.Equal("block", await served);
                Assert.Equal(reply, output.ToString().Trim());
            }
        }
        finally { Console.SetOut(console); }
    }
}
