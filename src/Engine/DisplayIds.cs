using System.Runtime.InteropServices;

namespace Reef.Engine;

/// <summary>
/// Stable per-monitor identities from the Windows display configuration
/// database. The GDI name ("\\.\DISPLAY1") is just a port slot the driver
/// hands out in enumeration order, so it can move between boots when more
/// than one port holds a monitor — while the device-interface path and the
/// EDID friendly name track the physical monitor.
///
/// The friendly name comes from the target's EDID product string (e.g.
/// "DELL U2723QE"), and the interface path is stable for the panel's
/// lifetime. Same-model twins share a name; the path disambiguates them.
/// </summary>
public static class DisplayIds
{
    /// <summary>GDI device name → (stable device path, friendly name).</summary>
    public static Dictionary<string, (string Path, string Name)> Query()
    {
        var result = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Buffer sizes must be queried first; any failure returns an empty map rather than
            // throwing.
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var np, out var nm) != 0) return result;
            var paths = new PathInfo[np];
            var modes = new ModeInfo[nm];
            // Counts are passed by ref and rewritten to the entries actually filled, so the loop
            // uses np after this call.
            if (QueryDisplayConfig(QdcOnlyActivePaths, ref np, paths, ref nm, modes, 0) != 0) return result;
            for (var i = 0; i < np; i++)
            {
                var src = new SourceName
                {
                    H = new Header { Type = DeviceInfoGetSourceName,
                        Size = (uint)Marshal.SizeOf<SourceName>(),
                        AdapterId = paths[i].Source.AdapterId, Id = paths[i].Source.Id },
                };
                // Without a GDI name there is no key to store, so the path is skipped.
                if (DisplayConfigGetDeviceInfo(ref src) != 0 || string.IsNullOrEmpty(src.GdiName)) continue;
                var tgt = new TargetName
                {
                    H = new Header { Type = DeviceInfoGetTargetName,
                        Size = (uint)Marshal.SizeOf<TargetName>(),
                        AdapterId = paths[i].Target.AdapterId, Id = paths[i].Target.Id },
                };
                // Falls back to the GDI name when the target query fails or has no interface path,
                // so each entry still has an id.
                var devPath = src.GdiName;
                var name = "";
                if (DisplayConfigGetDeviceInfo(ref tgt) == 0)
                {
                    if (!string.IsNullOrEmpty(tgt.DevicePath)) devPath = tgt.DevicePath;
                    name = tgt.FriendlyName ?? "";
                    // Unnamed internal panels get a generic label based on their output technology
                    // value.
                    if (name.Length == 0 && tgt.OutputTechnology is 11 or 13 or 0x8000_0000) name = "Built-in display";
                }
                // The first path seen for a GDI name wins; later paths that clone the same source
                // are dropped.
                result.TryAdd(src.GdiName, (devPath, name));
            }
        }
        catch (Exception e)
        {
            Log.Write("display ids: " + e.Message);
        }
        return result;
    }

    /// <summary>
    /// Limits the query to paths currently active, so detached monitors are not returned.
    /// </summary>
    private const uint QdcOnlyActivePaths = 2;
    private const uint DeviceInfoGetSourceName = 1, DeviceInfoGetTargetName = 2;

    [StructLayout(LayoutKind.Sequential)] private struct LUID { public uint Low; public int High; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PathInfo { public PathSourceInfo Source; public PathTargetInfo Target; public uint Flags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PathSourceInfo { public LUID AdapterId; public uint Id, ModeInfoIdx, StatusFlags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PathTargetInfo
    {
        public LUID AdapterId;
        public uint Id, ModeInfoIdx, OutputTechnology, Rotation, Scaling,
            RefreshNum, RefreshDen, ScanLineOrdering;
        public int TargetAvailable;
        public uint StatusFlags;
    }

    /// <summary>
    /// Fixed at 64 bytes to match the native mode record, which this code never reads past the
    /// first fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct ModeInfo
    {
        public uint InfoType;
        public uint Id;
        public LUID AdapterId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Header { public uint Type, Size; public LUID AdapterId; public uint Id; }

    /// <summary>
    /// Unicode so the fixed-length name fields marshal as UTF-16, as the native API returns them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SourceName
    {
        public Header H;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string GdiName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TargetName
    {
        public Header H;
        /// <summary>
        /// Field order and sizes must match the native record exactly, since Size is sent with the
        /// request.
        /// </summary>
        public uint Flags, OutputTechnology;
        public ushort EdidManufacture, EdidProduct;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DevicePath;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint paths,
        [Out] PathInfo[] pathArray, ref uint modes, [Out] ModeInfo[] modeArray, nint topology);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref SourceName req);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref TargetName req);
}
