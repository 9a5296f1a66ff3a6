using System.Runtime.InteropServices;

namespace GarroZo
{
    // define the subscriber event handler (an ordinary type: no interop assembly of the GarroZo type
    // library FF0F2DCB-496E-4574-BD35-DC69E58FF567 is at hand to embed it from)
    public delegate void _IDACMessagingEvents_ReceiveEventHandler([In, MarshalAs(UnmanagedType.BStr)] string Message);
}
