/*
 * Mutable client settings for reconnection backoff, timeout and auto-connect. Each is preset, so
 * callers set only what they change.
 */
namespace Dravonor.Synapse.SocketIoClient
{
  public class Options
  {
    public bool Reconnection { get; set; } = true;
    public int ReconnectionAttempts { get; set; } = -1;
    public int ReconnectionDelay { get; set; } = 1000;
    public int ReconnectionDelayMax { get; set; } = 5000;
    public double RandomizationFactor { get; set; } = 0.5;
    public int Timeout { get; set; } = 20000;
    public bool AutoConnect { get; set; } = true;
  }
}
