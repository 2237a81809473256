// Stand-in for the DeviceId.Windows package, which NuGet does not serve here: only the members the
// SelmeNix agent calls. Each component reads its registry value when the device id is built.
using System;
using System.Runtime.Versioning;
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId.Windows;

public static class WindowsDeviceIdBuilderExtensions
{
    /// <summary>Applies the Windows components only when running on Windows.</summary>
    public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilder)
    {
        if (OperatingSystem.IsWindows())
        {
            windowsBuilder(new WindowsDeviceIdBuilder(builder));
        }
        return builder;
    }
}

[SupportedOSPlatform("windows")]
public class WindowsDeviceIdBuilder
{
    private readonly DeviceIdBuilder _builder;

    public WindowsDeviceIdBuilder(DeviceIdBuilder builder)
    {
        _builder = builder;
    }

    public WindowsDeviceIdBuilder AddMachineGuid() =>
        AddRegistryValue("MachineGuid", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

    public WindowsDeviceIdBuilder AddWindowsDeviceId() =>
        AddRegistryValue("WindowsDeviceId", @"SOFTWARE\Microsoft\SQMClient", "MachineId");

    public WindowsDeviceIdBuilder AddWindowsProductId() =>
        AddRegistryValue("WindowsProductId", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId");

    private WindowsDeviceIdBuilder AddRegistryValue(string componentName, string keyName, string valueName)
    {
        _builder.AddComponent(componentName, new DeviceIdComponent(() =>
        {
            // The 64-bit view holds these values, also for a 32-bit process.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(keyName);
            return key?.GetValue(valueName)?.ToString() ?? "";
        }));
        return this;
    }
}
