namespace dramemex { 
using System;
using System.Text;
using System.Runtime.InteropServices;

    /// <summary>
    /// Thin P/Invoke wrapper over PCLService.dll; every entry point uses Cdecl, so the declarations
    /// must keep that convention or the stack is left unbalanced after each call.
    /// </summary>
    public static class PCLService {
    // CONSTANTS
    public const int PORT_SIZE = 7;
    /// <summary>
    /// Sizes used by the companion structs below: 7 for the port string, 13 for the address, 248
    /// for the name.
    /// </summary>
    public const int ADDRESS_SIZE = 13;
    public const int MAX_NAME_SIZE = 248;
    /*
     * Start PCLService
     * 
     * Automatically detect if server is already running - second invocation probably does nothing
     */
    [DllImport("PCLService.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool startPclService();
    /*
     * Stop PCLService
     * 
     * Automatically detect if server is running or not
     */
    [DllImport("PCLService.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool stopPclService();
    /*
     * PCLService status and version
     */
    [DllImport("PCLService.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool serverStatus([MarshalAs(UnmanagedType.LPStr)] StringBuilder result);
    /*
     * Launch LocalUpdater - by default update only if PCLService is active
     */
    [DllImport("PCLService.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool doUpdate(ref uint result);
    /*
     * TMS service parameters read/write 
     * since Issue 6030 TMS can connect to an SSL server or a plain text server.
     * The 'ssl' bridge (port change), like 'pinpad' bridge, is transparent for the POSapp and services on the PC.
     * TMS will retry automatically (SSL -> plain) in case of connection error
     */
    [StructLayout(LayoutKind.Sequential)]
    public class tms_ssl_parameter_t {
        /// <summary>
        /// Kept first and unsigned so the layout lines up with the native struct; reordering fields
        /// breaks marshaling.
        /// </summary>
        public uint nb_ssl_profile;
        /// <summary>
        /// Inline char block of 10*24 = 240 chars; SizeConst must match the native struct exactly
        /// or every field after it is read at the wrong offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=10*24)]
        public string ssl_profiles;
        /// <summary>
        /// 12 chars inline, matching the ssl_profile[0..11] limit that tmsWriteParam applies to the
        /// profile name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=12)]
        public string current_ssl_profile;
    }
    /// <summary>
    /// Each StringBuilder must be created with capacity at least the size passed beside it, since
    /// the native side writes up to that many chars; pass sizes that match the builders' actual
    /// capacity.
    /// </summary>
    [DllImport("PCLService.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool tmsReadParam(
    StringBuilder addr,
    uint addrSize,
    StringBuilder port,
    uint portSize,
    StringBuilder identifier,
    uint identifierSize,
    [In, Out] tms_ssl_parameter_t ssl_profiles,
    StringBuilder result);
    /**
     * update TMS parameters from pos, call connectControl()
     * @param addr of the tms server (0 strlen means reset to default)
     * @param port of the tsm server (0 strlen means reset to default)
     * @param identifier (0 strlen means reset to default)
     * @param ssl_profile to be applied: if NULL default profile is activated (ie. plain text), else ssl_profile[0..11] = ssl_profile_name
     * @return true if TMS parameters successfully written
     */
    [DllImport("PCLService.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool tmsWriteParam(
    [MarshalAs(UnmanagedType.LPStr)] string addr,
    [MarshalAs(UnmanagedType.LPStr)] string port,
    [MarshalAs(UnmanagedType.LPStr)] string identifier,
    [MarshalAs(UnmanagedType.LPStr)] string ssl_profile,
    [MarshalAs(UnmanagedType.LPStr)] StringBuilder result);
    /*
     * Compute the full SN from readerSN (9 bytes)
     * The ReaderSN must have been set via the native method added for MLDP : BluetoothManagement.setDefaultReaderSN
     * @params fullSN [out] char[] to receive the full 17 digits (must be at least MAX_SN_STRING_SIZE)
     * @return true if SN successfully computed
     */

    [DllImport("PCLService.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool getFullSerialNumber([MarshalAs(UnmanagedType.LPStr)] StringBuilder fullSN, uint fullSNSize);

    /*
     * Create a 'dynamic' bridge that wire-re-route data between the port framework and the phy device
     * @params port: the port framework virtual port number (e.g: 23 for 'Campaign')
     * @params direction: PORT_DIR_TO_PORT, PORT_DIR_FROM_PINPAD
     * @return: the physical port onto which data is rerouted
     *          if the physical port equals the port framework number, the bridge is automatically destroyed after a 30 min idle
     *          if the physical port is different, the bridge has to be supervised by the application
     *            
     * The same physical port can be associated to 1..n frameworks ports, depending on the phy media type (for instance 1 TCP/IP socket <-> n TCP/IP ncapp )
     *            
     * May fail: port already bridged, not suitable, insufficient resources ...
     */
    [DllImport("PCLService.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int addDynamicBridge(int port, int direction);
    }

    /// <summary>
    /// Bindings for PclUtilities.dll. Unlike PCLService these use CharSet.Auto, which on Windows
    /// marshals strings as Unicode, so ByValTStr sizes count wide chars.
    /// </summary>
    public static class PCLUtilities {
    // CONSTANTS
    public const int PORT_SIZE = 7;
    public const int ADDRESS_SIZE = 13;
    public const int MAX_NAME_SIZE = 248;

    /// <summary>
    /// Layout must mirror the native entry: port, activation flag, name, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class USB_COMPANION_INFO {

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PORT_SIZE)]
        public string szPort;

        /// <summary>
        /// A Boolean field marshals by default as a 4-byte Win32 BOOL, which the native struct is
        /// expected to match.
        /// </summary>
        public Boolean fActivated;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NAME_SIZE)]
        public string szName;
    }

    /*
     * Retrieve list of USB paired devices
     * Behaviors if output buffer not sufficient or if function call fails: see API doc
     */
    [DllImport("PclUtilities.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    public static extern int getUSBDevices([In, Out] USB_COMPANION_INFO pCompanions, ref int pdwSize, ref int pdwEntries);


    /*
     * Activate the paired device for a given COMx
     * This function will block for 2-3 sec until the device appears on the TCP/IP local network
     * @param: PCom: e.g  COM30
     */
    [DllImport("PclUtilities.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool activateUSBDevice(string pCom);

    /**
    * Retrieve current activated device (COM/Bluetooth/TCP)
    * @return name and device type
    * */
    [DllImport("PclUtilities.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    public static extern int getActivatedDevice(StringBuilder szName, int dwNameSize, ref int pdwType);

    /// <summary>
    /// Same shape as USB_COMPANION_INFO but with a 13-char address in place of the port, so the two
    /// are not interchangeable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class BLUETOOTH_COMPANION_INFO {

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADDRESS_SIZE)]
        public string Address;

        public Boolean fActivated;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NAME_SIZE)]
        public string szName;
    }
    /// <summary>
    /// Declared with a single class instance, so the marshaler passes one entry, not an array;
    /// pdwSize and pdwEntries are updated in place by the native call.
    /// </summary>
    [DllImport("PclUtilities.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    public static extern int getPairedDevices([In, Out] BLUETOOTH_COMPANION_INFO pCompanions, ref int pdwSize, ref int pdwEntries);
    }
}
