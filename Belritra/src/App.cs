using System.IO.Pipes;
using System.Windows;

namespace Belritra;

/// <summary>The program's start: one instance per user, the belritra: links pointed at it, the core
/// joined to Windows, then the controller and its panel until Quit shuts the application down.</summary>
sealed class App : Application
{
    /// <summary>Where a second launch hands its arguments to the running one.</summary>
    static readonly string Pipe = "Belritra-" + Environment.UserDomainName + "-" + Environment.UserName;

    [STAThread]
    public static void Main(string[] args)
    {
        using var instance = new Mutex(true, @"Local\Belritra", out var first);
        if (!first)
        {
            Forward(args);
            return;
        }
        RegisterLinks();

        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Every background callback in the core posts through this.
        MainThread.Post = action => app.Dispatcher.BeginInvoke(action);
        DocumentPlatform.Current = new WinDocuments();
        Markup.RichTextReader = RichText.Markdown;
        Platform.OutputIsSpeakers = () => AudioDevices.CurrentOutput().Kind is "speakers" or "line-out";
        Platform.PreferredLanguages = () => [.. global::Windows.System.UserProfile.GlobalizationPreferences.Languages];
        Shortcut.LayoutKeyName = ShortcutsPanel.KeyLabel;

        var controller = new AppController();
        controller.Open(args);
        app.Startup += (_, _) =>
        {
            controller.Launch();
            _ = Listen(controller);
        };
        app.Run();
    }

    /// <summary>belritra:// links, e.g. the sign-in link from the account page, open this program
    /// for the current user: HKCU\Software\Classes\belritra.</summary>
    static void RegisterLinks()
    {
        try
        {
            using var scheme = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\belritra");
            scheme.SetValue("", "URL:Belritra");
            scheme.SetValue("URL Protocol", "");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", "\"" + Environment.ProcessPath + "\" \"%1\"");
        }
        catch (Exception error) { ErrorLog.Record("belritra: links not registered · " + error.Message); }
    }

    /// <summary>Hands the arguments to the running instance; a launch with none asks it to show
    /// the panel.</summary>
    static void Forward(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            foreach (var url in args.Length == 0 ? ["belritra://show"] : args) writer.WriteLine(url);
        }
        catch (Exception error) { ErrorLog.Record("second launch: couldn’t reach the running Belritra · " + error.Message); ErrorLog.Flush(); }
    }

    /// <summary>Takes what later launches hand over and opens it in the running program.</summary>
    static async Task Listen(AppController controller)
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                var urls = new List<string>();
                while (await reader.ReadLineAsync() is { } line) if (line.Length > 0) urls.Add(line);
                controller.Open(urls);
            }
            catch (IOException error) { ErrorLog.Record("second launch: " + error.Message); }
        }
    }
}
