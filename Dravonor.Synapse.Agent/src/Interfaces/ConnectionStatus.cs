namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// State of the enterprise session's connection to the server.
    /// </summary>
    internal enum ConnectionStatus
    {
        NotConnected,
        AttemptConnecting,
        Connected,
        ConnectionFailed,
        NotLoggedOn
    }
}
