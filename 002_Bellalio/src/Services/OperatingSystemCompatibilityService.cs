/*
 * Decides whether the running Windows release meets a minimum build. It reads the true version
 * through ntdll's RtlGetVersion and uses the registry's InstallationType to choose a desktop or
 * server threshold. CheckCompatibility walks those steps in order and returns at the first step
 * that fails, with IsSupported false and a reason, or returns a supported result at the end. A
 * non-Windows platform, a failed native call, a build beyond int range, an unknown edition or any
 * exception all yield an unsupported result. GetProductName supplies only the display name and
 * never affects the verdict.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace Bellalio.Services;

public class OperatingSystemCompatibilityService : IOperatingSystemCompatibilityService
{
    /// <summary>
    /// These are compared as full Version values, so within 10.0 the build decides: desktop needs
    /// 10240 or later, server 14393 or later.
    /// </summary>
    private static readonly Version MinDesktopVersion = new(10, 0, 10240);
    private static readonly Version MinServerVersion  = new(10, 0, 14393);

    /// <summary>
    /// Returns an NTSTATUS, where 0 means success.
    /// </summary>
    [DllImport("ntdll.dll", SetLastError = true)]
    private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEX lpVersionInformation);

    /// <summary>
    /// Holds only the base version fields. The size written into dwOSVersionInfoSize tells the API
    /// which layout it received, and szCSDVersion is marshalled as a fixed inline buffer of 128.
    /// </summary>
    private struct RTL_OSVERSIONINFOEX
    {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
    }

    public OperatingSystemCompatibilityResult CheckCompatibility()
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new OperatingSystemCompatibilityResult
                {
                    IsSupported          = false,
                    DetectedName         = RuntimeInformation.OSDescription,
                    DetectedVersion      = "N/A",
                    DetectedBuild        = 0,
                    IsServer             = false,
                    MinimumSupportedVersion = MinDesktopVersion.ToString(),
                    Reason               = "Sistema operacional não é Windows."
                };
            }

            var realVersion = GetRealWindowsVersion();
            if (realVersion == null)
            {
                return new OperatingSystemCompatibilityResult
                {
                    IsSupported          = false,
                    DetectedName         = "Não foi possível determinar",
                    DetectedVersion      = "Não foi possível determinar",
                    DetectedBuild        = 0,
                    IsServer             = false,
                    MinimumSupportedVersion = MinDesktopVersion.ToString(),
                    Reason               = "Falha ao obter a versão real do sistema operacional."
                };
            }

            // The build arrives as uint. Anything above int.MaxValue cannot go into Version or
            // DetectedBuild, so it is rejected instead of wrapping to a negative value.
            var (major, minor, buildUint) = realVersion.Value;
            if (buildUint > int.MaxValue)
            {
                return new OperatingSystemCompatibilityResult
                {
                    IsSupported          = false,
                    DetectedName         = "Não foi possível determinar",
                    DetectedVersion      = $"{major}.{minor}.{buildUint}",
                    DetectedBuild        = 0,
                    IsServer             = false,
                    MinimumSupportedVersion = MinDesktopVersion.ToString(),
                    Reason               = "Build do sistema operacional excede o limite suportado."
                };
            }
            var build  = (int)buildUint;
            var realOs = new Version((int)major, (int)minor, build);

            // The edition selects the threshold, so an unknown InstallationType stops the check
            // rather than defaulting to desktop.
            var isServer = IsWindowsServer();
            if (isServer == null)
            {
                return new OperatingSystemCompatibilityResult
                {
                    IsSupported          = false,
                    DetectedName         = GetProductName() ?? "Não foi possível determinar",
                    DetectedVersion      = realOs.ToString(),
                    DetectedBuild        = build,
                    IsServer             = false,
                    MinimumSupportedVersion = MinDesktopVersion.ToString(),
                    Reason               = "Falha ao determinar a edição do Windows (Desktop ou Server)."
                };
            }

            var isServerEdition = isServer.Value;
            // The product name is for display only; null or blank becomes the placeholder text.
            var detectedName     = GetProductName() is { } pn && !string.IsNullOrWhiteSpace(pn)
                ? pn : "Não foi possível determinar";

            var minSupported = isServerEdition ? MinServerVersion : MinDesktopVersion;
            // For example, 10.0.14393 on a desktop clears 10240, but 10.0.10586 on a server falls
            // below 14393 and is rejected.
            if (realOs < minSupported)
            {
                return new OperatingSystemCompatibilityResult
                {
                    IsSupported          = false,
                    DetectedName         = detectedName,
                    DetectedVersion      = realOs.ToString(),
                    DetectedBuild        = build,
                    IsServer             = isServerEdition,
                    MinimumSupportedVersion = minSupported.ToString(),
                    Reason = isServerEdition
                        ? "Windows Server inferior ao mínimo suportado (Windows Server 2016)."
                        : "Windows Desktop inferior ao mínimo suportado (Windows 10)."
                };
            }

            return new OperatingSystemCompatibilityResult
            {
                IsSupported          = true,
                DetectedName         = detectedName,
                DetectedVersion      = realOs.ToString(),
                DetectedBuild        = build,
                IsServer             = isServerEdition,
                MinimumSupportedVersion = minSupported.ToString()
            };
        }
        catch (Exception ex)
        {
            // Errors not handled inside the helpers, such as a P/Invoke load failure, still
            // produce an unsupported result instead of escaping.
            Log.Error(ex, "Erro ao verificar compatibilidade do sistema operacional");
            return new OperatingSystemCompatibilityResult
            {
                IsSupported          = false,
                DetectedName         = "Não foi possível determinar",
                DetectedVersion      = "Não foi possível determinar",
                DetectedBuild        = 0,
                IsServer             = false,
                MinimumSupportedVersion = MinDesktopVersion.ToString(),
                Reason               = "Erro ao verificar o sistema operacional."
            };
        }
    }

    private static (uint Major, uint Minor, uint Build)? GetRealWindowsVersion()
    {
        var info = new RTL_OSVERSIONINFOEX();
        // The size must be filled in before the call, computed from the marshalled layout of the
        // managed struct.
        info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(info);
        // Zero is success; any other status is logged and reported as null.
        if (RtlGetVersion(ref info) == 0)
            return (info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber);
        Log.Warning("RtlGetVersion falhou; não é possível obter a versão real do Windows");
        return null;
    }

    private static bool? IsWindowsServer()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Only "Server" or "Client", ignoring case, are accepted. A missing key or value, or
            // any other text, gives null.
            var installationType = key?.GetValue("InstallationType") as string;
            if (string.Equals(installationType, "Server", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(installationType, "Client", StringComparison.OrdinalIgnoreCase))
                return false;
            Log.Warning("InstallationType desconhecido ou ausente: {Value}", installationType);
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao ler InstallationType do Registro");
            return null;
        }
    }

    private static string? GetProductName()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue("ProductName") as string;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Reason is left null only on the supported path. DetectedBuild stays 0 when the build was unknown
/// or out of range.
/// </summary>
public class OperatingSystemCompatibilityResult
{
    public bool    IsSupported             { get; set; }
    public string  DetectedName            { get; set; } = string.Empty;
    public string  DetectedVersion         { get; set; } = string.Empty;
    public int     DetectedBuild           { get; set; }
    public bool    IsServer                { get; set; }
    public string  MinimumSupportedVersion { get; set; } = string.Empty;
    public string? Reason                  { get; set; }
}
