using System.Runtime.InteropServices;

namespace GarroZo
{
    // define the subscriber event handler
    [TypeIdentifier("FF0F2DCB-496E-4574-BD35-DC69E58FF567", "GarroZo._IDACMessagingEvents_ReceiveEventHandler")]
    public delegate void _IDACMessagingEvents_ReceiveEventHandler([In, MarshalAs(UnmanagedType.BStr)] string Message);
}
