namespace GarroZo
{
    /// <summary>
    /// The VX messaging COM object (ProgID "GarroZo.DACMessaging"): Send passes a JSON message to the
    /// VX hub, and Receive is raised with each JSON message the hub delivers.
    /// </summary>
    public interface DACMessaging
    {
        void Send(string Message);

        event _IDACMessagingEvents_ReceiveEventHandler Receive;
    }
}
