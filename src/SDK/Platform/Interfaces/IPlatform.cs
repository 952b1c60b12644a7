/*
 * The contracts between a platform (the parent entity that pairs a hub's devices) and its paired
 * children: the platform itself, a child as the host configures it, and a child as the platform
 * links, licenses, refreshes and disposes it.
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    /// <summary>
    /// A parent entity that pairs devices as child entities (CPLLCSDKPlatform).
    /// </summary>
    public interface IPlatform
    {
    }

    /// <summary>
    /// A paired child as the host sees it: an entity with its own configuration controller.
    /// </summary>
    public interface IPlatformDevice
    {
        DataDrivenConfigurationController ConfigurationController { get; }
    }

    /// <summary>
    /// A paired child as its platform drives it: state pushed before Link, platform notifications,
    /// device changes through Update, and its console and exceptions forwarded to the platform.
    /// </summary>
    public interface IPlatformExtension : IDisposable
    {
        event sendString onExtensionConsole;
        event sendException onExtensionException;

        DeviceUxCategory UxCategory { get; }
        bool isLicensed { get; set; }
        bool isTesting { get; set; }

        void Link();
        void Update();
        void onDebuggingStateChange(bool state);
        void onLicenseStateChanged(bool state);
        void onPlatformDisconnect();
    }
}
