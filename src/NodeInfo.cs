/*
 * Immutable records for a discovered node, a device's state and a logged telegram; the first two
 * override ToString for display.
 */
namespace RalmeRen;

public record NodeInfo(string Tuid, string Ip, string Label, string Model, string Firmware)
{
    public override string ToString() => $"{Ip}  ·  {Label}  ·  {Tuid}";
}
/// <summary>Stand eines Geräts: UID, Modell, Fußabdruck, Adresse, Identify-Status.</summary>
public record DeviceState(string Uid, string Model, int Footprint, int Address, bool Identify)
{
    /// <summary>
    /// Splits the UID after four characters, so a UID shorter than four characters makes the range
    /// throw.
    /// </summary>
    public override string ToString() => $"{Uid[..4]}:{Uid[4..]}  ·  {Model}  ·  Adresse {Address}";
}
/// <summary>Protokoll-Eintrag eines Telegramms.</summary>
public record Telegram(DateTimeOffset Time, string Direction, string Peer, string Summary, string Hex);
