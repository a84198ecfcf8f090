/// <summary>
/// Turns on visual styles, GDI text rendering and system-aware DPI scaling; it must run before any
/// window is created.
/// </summary>
static class ApplicationConfiguration { public static void Initialize() { System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware); } }
