/*
 * Pairs a received packet with the endpoint it came from.
 */
using System.Net;

namespace RalmeRen;

/// <summary>
/// Records compare equal when both components compare equal.
/// </summary>
public record Received(Packet Packet, IPEndPoint Source);
