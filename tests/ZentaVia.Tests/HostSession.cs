using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using ZentaVia.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaVia.Tests;

/// <summary>
/// The app started on the host stand-in, with its own data and spool folders. Preferences and
/// FileSystem are process-wide, so tests run one at a time.
/// </summary>
internal sealed class HostSession
{
    private readonly List<string> _scripts = [];

    private HostSession(HostStandIn host, string folder)
    {
        Host = host;
        Folder = folder;
    }

    public HostStandIn Host { get; }
    public string Folder { get; }
    public string Spool => Path.Combine(Folder, "spool");

    /// <summary>
    /// Scripts run in the company page since it loaded.
    /// </summary>
    public IReadOnlyList<string> Scripts
    {
        get
        {
            lock (_scripts)
            {
                return [.. _scripts];
            }
        }
    }

    /// <summary>
    /// With a company the app opens its page; preferences are written before the start, as a
    /// previous run would have left them.
    /// </summary>
    public static async Task<HostSession> StartAsync(string? company = null, string morePreferences = "")
    {
        var folder = Directory.CreateTempSubdirectory("zentavia-test-").FullName;
        Environment.SetEnvironmentVariable("ZENTAVIA_SPOOL", Path.Combine(folder, "spool"));
        if (company is not null)
        {
            File.WriteAllText(Path.Combine(folder, "preferences.json"), $$"""{"app_url": "{{company}}"{{morePreferences}}}""");
        }

        var session = new HostSession(await HostStandIn.StartAsync(folder), folder);
        if (session.Host.CompanyPage is { } core)
        {
            core.ScriptExecuted += (_, script) =>
            {
                lock (session._scripts)
                {
                    session._scripts.Add(script);
                }
            };
        }

        return session;
    }

    public Task<string> RunAsync(string command) => Host.RunAsync(command);

    public Task<T> OnUiAsync<T>(Func<T> function) => Host.Ui.InvokeAsync(function);

    /// <summary>
    /// Waits for a script in the company page that contains the text.
    /// </summary>
    public async Task<string> WaitForScriptAsync(string text)
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            if (Scripts.FirstOrDefault(script => script.Contains(text, StringComparison.Ordinal)) is { } script)
            {
                return script;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("No script with " + text);
    }

    public string[] SpooledFiles(string printer) =>
        Directory.Exists(Path.Combine(Spool, printer)) ? Directory.GetFiles(Path.Combine(Spool, printer)) : [];

    /// <summary>
    /// A PDF with one page of each size given, in millimetres.
    /// </summary>
    public static byte[] Pdf(params (double Width, double Height)[] pages)
    {
        using var document = new PdfDocument();
        foreach (var (width, height) in pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromMillimeter(width);
            page.Height = XUnit.FromMillimeter(height);
        }

        using var output = new MemoryStream();
        document.Save(output);
        return output.ToArray();
    }
}
