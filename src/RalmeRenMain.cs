namespace RalmeRen;

static class RalmeRenMain
{
    [STAThread]
    static int Main(string[] args)
    {
        string nic = null, keyFile = null, scope = "local", target = null;
        for (int i = 0; i < args.Length;)
        {
            string a = args[i++], key = a, inline = null;
            int equal = a.IndexOf('=');
            if (equal > 0) { key = a[..equal]; inline = a[(equal + 1)..]; }
            // A value that is neither inline nor followed by another argument throws rather than
            // taking the next option as the value.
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
}
