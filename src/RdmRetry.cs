/*
 * Repeats an RDM exchange up to five times, catching any exception, and rethrows the last one if
 * all attempts fail.
 */
namespace RalmeRen;

public static class RdmRetry
{
    public static async Task<byte[]> RunAsync(ushort pid, byte cc, Func<Task<byte[]>> exchange, Action<string> warning)
    {
        Exception? last = null; var delay = 25;
        for (var i = 1; i <= 5; i++)
        {
            try { return await exchange(); }
            catch (Exception e) { last = e; }
            warning($"RDM-Versuch {i}/5 fehlgeschlagen für PID {pid:X4}, CC {cc:X2}, danach {delay} ms Pause.");
            // Pauses grow by 20 ms each time (25, 45, 65, 85, 105), and the last pause still runs
            // before the throw.
            await Task.Delay(delay); delay += 20;
        }
        throw last!;
    }
}
