/*
 * Runs "show" once, then each non-blank console line, printing every answer.
 */
using ZentaVia.Host;

var host = await HostStandIn.StartAsync();
Console.WriteLine(await host.RunAsync("show"));
while (Console.ReadLine() is { } line)
{
    if (!string.IsNullOrWhiteSpace(line))
    {
        Console.WriteLine(await host.RunAsync(line));
    }
}
