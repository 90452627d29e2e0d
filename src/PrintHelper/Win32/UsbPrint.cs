/*
 * Collects the port names of present USB printer interfaces by walking a SetupAPI
 * device-information set. PresentPorts opens the set, enumerates interfaces by increasing index
 * until the enumerator reports no more items, and hands each one to ReadPortName, which reads two
 * values from that interface's registry key and joins them into one name. Both methods use the
 * same set handle, so it must stay open until enumeration ends; a finally block destroys it. An
 * interface whose key or values cannot be read is logged and skipped rather than failing the whole
 * call.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PrintHelper.Win32;

/// <summary>
/// Enumerates installed USB print devices through SetupAPI: for each interface instance of
/// the GUID_DEVINTERFACE_USBPRINT class, the Base Name + Port Number values in the per-device
/// registry key form the canonical port name ("USB001", ...).
/// </summary>
public static class UsbPrint
{
    // GUID_DEVINTERFACE_USBPRINT = {28d78fad-5a12-11d1-ae5b-0000f803a8c2}
    private static readonly Guid GUID_DEVINTERFACE_USBPRINT =
        new("28d78fad-5a12-11d1-ae5b-0000f803a8c2");

    /// <summary>
    /// DIGCF_PRESENT limits the set to devices that are currently attached, and
    /// DIGCF_DEVICEINTERFACE makes the GUID an interface class rather than a setup class.
    /// </summary>
    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint DIGCF_DEVICEINTERFACE = 0x00000010;
    /// <summary>
    /// SetupDiGetClassDevsW and SetupDiOpenDeviceInterfaceRegKey both report failure with this
    /// value rather than zero.
    /// </summary>
    private static readonly nint INVALID_HANDLE_VALUE = new(-1);
    private const int ERROR_NO_MORE_ITEMS = 259;
    private const int KEY_READ = 0x20019;

    /// <summary>
    /// Sequential layout matches the native struct, and cbSize must hold its marshaled size before
    /// each enumeration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public nint Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevsW(
        ref Guid classGuid, string? enumerator, nint hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(
        nint deviceInfoSet, nint deviceInfoData,
        ref Guid interfaceClassGuid, uint memberIndex,
        ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiOpenDeviceInterfaceRegKey(
        nint deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
        uint reserved, int samDesired);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint deviceInfoSet);

    /// <summary>Canonical port names ("USB001", ...) of every present usbprint device interface.</summary>
    public static IReadOnlySet<string> PresentPorts()
    {
        // Copied into a local because the P/Invoke takes the GUID by ref, and a static readonly
        // field cannot be passed that way.
        var classGuid = GUID_DEVINTERFACE_USBPRINT;
        var devInfo = SetupDiGetClassDevsW(ref classGuid, null, nint.Zero,
            DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        if (devInfo == INVALID_HANDLE_VALUE)
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "SetupDiGetClassDevs(GUID_DEVINTERFACE_USBPRINT) failed");

        // The set ignores case, so two interfaces that yield the same name in different case are
        // kept once.
        var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // There is no upper bound: the loop ends only on ERROR_NO_MORE_ITEMS or an exception.
            for (uint index = 0; ; index++)
            {
                // Each index gets a fresh struct with cbSize set, as the enumeration call
                // requires.
                var data = new SP_DEVICE_INTERFACE_DATA
                {
                    cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>(),
                };
                if (!SetupDiEnumDeviceInterfaces(devInfo, nint.Zero, ref classGuid, index, ref data))
                {
                    // Read right after the failing call, before any other P/Invoke can overwrite
                    // the last error.
                    int err = Marshal.GetLastWin32Error();
                    if (err == ERROR_NO_MORE_ITEMS) break;
                    throw new Win32Exception(err, "SetupDiEnumDeviceInterfaces failed");
                }

                // ReadPortName returns null for an interface it cannot read, so one bad device
                // does not stop the enumeration.
                var portName = ReadPortName(devInfo, ref data, index);
                if (portName is not null) ports.Add(portName);
            }
        }
        finally
        {
            // Runs on normal exit and on exceptions, and its return value is ignored.
            SetupDiDestroyDeviceInfoList(devInfo);
        }

        return ports;
    }

    private static string? ReadPortName(nint devInfo, ref SP_DEVICE_INTERFACE_DATA data, uint index)
    {
        // DIREG_DEV selects the device's hardware key, and the raw handle that comes back must be
        // closed by the caller.
        var keyHandle = SetupDiOpenDeviceInterfaceRegKey(devInfo, ref data,
            0 /* DIREG_DEV */, KEY_READ);
        if (keyHandle == INVALID_HANDLE_VALUE)
        {
            Log.Warn($"usbprint interface #{index}: cannot open registry key (win32 {Marshal.GetLastWin32Error()})");
            return null;
        }

        // The SafeRegistryHandle owns the raw key handle, so disposing the RegistryKey when the
        // method exits closes it, early returns included.
        using var key = RegistryKey.FromHandle(new SafeRegistryHandle(keyHandle, ownsHandle: true));
        // Base Name is a REG_SZ like "USB001", Port Number a REG_DWORD next to it.
        var baseName = key.GetValue("Base Name") as string;
        // A REG_DWORD comes back boxed as int, and any other type makes the cast null, so the
        // interface is skipped.
        var portNumber = key.GetValue("Port Number") as int?;
        if (string.IsNullOrEmpty(baseName) || portNumber is null)
        {
            Log.Warn($"usbprint interface #{index}: missing Base Name/Port Number");
            return null;
        }

        // The number is zero-padded to at least three digits and appended straight after Base
        // Name, so Port Number 7 adds "007" and 1234 adds "1234".
        return $"{baseName}{portNumber.Value:D3}";
    }
}
