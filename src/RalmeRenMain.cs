/*
 * Starts the program: when the first argument names one of three DMX self-test modes, SelfTest
 * runs without a window and its result becomes the exit code. Otherwise the --nic, --key-file,
 * --scope and --target options are parsed and passed to the main window, with scope defaulting to
 * local.
 */
namespace RalmeRen;

static class RalmeRenMain
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] is "--dmx-unit" or "--dmx-live" or "--dmx-receive") return SelfTest(args);
        string nic = null, keyFile = null, scope = "local", target = null;
        for (int i = 0; i < args.Length;)
        {
            // Options are accepted as name=value or as name followed by value. "--scope=studio"
            // gives key "--scope" and inline "studio"; an argument starting with '=' is taken
            // whole as its key.
            string a = args[i++], key = a, inline = null;
            int equal = a.IndexOf('=');
            if (equal > 0) { key = a[..equal]; inline = a[(equal + 1)..]; }
            // The next argument is consumed only when there is no inline value; a missing one
            // throws, ending startup before any window opens.
            string Value() { if (inline != null) return inline; if (i >= args.Length) throw new ArgumentException($"Value missing for {key}"); return args[i++]; }
            switch (key)
            {
                case "--nic": nic = Value(); break;
                case "--key-file": keyFile = Value(); break;
                case "--scope": scope = Value(); break;
                case "--target": target = Value(); break;
                default: throw new ArgumentException($"Unknown argument {key}");
            }
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(nic, keyFile, scope, target));
        return 0;
    }

    /// <summary>
    /// Runs a DMX self-test without a window: 0 when it passes, else its message on standard error and 1.
    /// An option gives the argument after its name, or null where the name is absent.
    /// </summary>
    static int SelfTest(string[] args)
    {
        // The search starts at index 1 so the mode name itself is never matched; an absent option
        // or one given last yields null.
        string Arg(string name) { var i = Array.IndexOf(args, name, 1); return i > 0 && i + 1 < args.Length ? args[i + 1] : null; }
        try
        {
            if (args[0] == "--dmx-unit") DmxTests.Unit();
            else if (args[0] == "--dmx-live") DmxTests.Live(Arg, args[1]).GetAwaiter().GetResult();
            else DmxTests.Receive(Arg, args[1]).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
    }
}
