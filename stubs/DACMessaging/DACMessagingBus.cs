// Stand-in for the VX COM server GarroZo.DACMessaging (a Windows COM object; COM objects cannot be
// made under Mono). Microsoft.VisualBasic.Interaction.CreateObject("GarroZo.DACMessaging") finds this
// class by its ProgId there. It is a plain in-process VX hub: each message sent through any instance
// is delivered, as the VX hub does, to the Receive event of every instance.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GarroZo
{
    [ProgId("GarroZo.DACMessaging")]
    public class DACMessagingBus : DACMessaging
    {
        private static readonly List<DACMessagingBus> subscribers = new List<DACMessagingBus>();

        public DACMessagingBus()
        {
            lock (subscribers)
                subscribers.Add(this);
        }

        public event _IDACMessagingEvents_ReceiveEventHandler Receive;

        public void Send(string Message)
        {
            DACMessagingBus[] all;
            lock (subscribers)
                all = subscribers.ToArray();
            foreach (var subscriber in all)
                subscriber.Receive?.Invoke(Message);
        }
    }
}
