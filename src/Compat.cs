// Framework members that net48 lacks and no package gives: the few that this program calls.
namespace System.Runtime.CompilerServices
{
    // The compiler calls this for array slices such as d[24..^2].
    static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length]; Array.Copy(array, offset, result, 0, length); return result;
        }
    }
}

namespace System.Threading
{
    /// <summary>Ticks every period from its creation; missed ticks give one at once. False once disposed.</summary>
    public sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        readonly Diagnostics.Stopwatch clock = Diagnostics.Stopwatch.StartNew();
        long ticks; volatile bool disposed;
        public async Task<bool> WaitForNextTickAsync(CancellationToken token = default)
        {
            ticks = Math.Max(ticks + 1, clock.Elapsed.Ticks / period.Ticks);
            var due = TimeSpan.FromTicks(period.Ticks * ticks) - clock.Elapsed;
            if (due > TimeSpan.Zero && !disposed) await Task.Delay(due, token);
            return !disposed;
        }
        public void Dispose() => disposed = true;
    }
}

namespace System.Security.Cryptography
{
    static class HmacCompat
    {
        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source) { using var hmac = new HMACSHA256(key); return hmac.ComputeHash(source); }
        }
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { SystemAware }

    static class FormsCompat
    {
        // net48 has no such call: the DPI mode stays as the runtime sets it, and nothing happens here.
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        // net48's TextBox has no placeholder: the text is not shown.
        extension(TextBox box)
        {
            public string PlaceholderText { get => ""; set { } }
        }
    }
}
