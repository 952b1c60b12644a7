/*
 * Adapts a platform-owned device to the driver SDK's configuration flow. When configuration is
 * applied, it marks itself paired and notifies through onPaired, then drives a page object through
 * attribute, action, event and initialization setup. Display lines are held as id/title/value
 * triples that can be registered once and later updated live by title. Console output and
 * exceptions are forwarded to events, and debug and license changes are mirrored into Settings or
 * routed to base class hooks. PlatformPair builds paired device objects by type name through
 * reflection.
 */
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.BaseClass;
using System.Data;

namespace SOLNOTEC.SDK.Platform
{
  public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice, IPlatformExtension
  {
    /// <summary>
    /// Invoked from prepareAppliedPairing with this instance, after hasApplied has been set to
    /// true.
    /// </summary>
    internal Action<CPLLCSDKPlatformExtension> onPaired;

    protected internal Func<bool, IPlatformExtension> remake = null;
    protected Action disposeWrapper = null;

    /// <summary>
    /// Dispose guard: 0 until the first Dispose, then 1. Interlocked.Exchange on it lets only one
    /// caller run the teardown.
    /// </summary>
    private int _disposed;

    #region public vars/props
    public event sendString onExtensionConsole;
    public event sendException onExtensionException;

    internal CPLLCSDKPlatform Owner
    {
      get;
      set;
    }

    public DeviceUxCategory UxCategory
    {
      get;
      set;
    }

    public bool hasApplied { get; internal set; }

    /// <summary>
    /// Each entry is {live id, title, value}. Ids run Display1, Display2 and so on by position in
    /// establishDisplay's input, and setDisplay edits index 2 in place.
    /// </summary>
    private readonly List<string[]> displayEntries = new List<string[]>();
    #endregion

    #region protected vars/props
    /// <summary>
    /// Routes the base class's onConsole into this instance's Console, so base logging surfaces
    /// through onExtensionConsole. Failures during setup go to onException rather than being
    /// thrown.
    /// </summary>
    protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : base(owner.ControllerArgs, owner.Resources, id)
    {
      try
      {
        Owner = owner;

        // hook in expansion debug console
        onConsole = Console;

        Settings.isExtension = false;
        isLicensed = true;
        isEnabled = true;
      }
      catch (Exception ex) { onException($"ExtensionConstructor()", ex); }
    }
    #endregion

    #region exception handling
    /// <summary>
    /// Every exception report is forwarded to onExtensionException, and nothing else is done with
    /// it, so it is dropped when no one subscribes.
    /// </summary>
    public override void onException(string area, Exception ex)
    {
      onExtensionException?.Invoke(area, ex);
    }
    #endregion

    #region disposal methods
    /// <summary>
    /// The console line is written on every call, but only the first call stops polling, runs
    /// disposeWrapper and disposes the base. Errors in the first two are reported, and base.Dispose
    /// still runs afterwards.
    /// </summary>
    public override void Dispose()
    {
      onConsole?.Invoke($"[Disposing CPLLCSDKExtension] - ControllerId={ControllerId}");

      if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }

      try
      {
        stopPolling();
        disposeWrapper?.Invoke();
      }
      catch (Exception ex) { onException($"Dispose()", ex); }

      base.Dispose();
    }
    #endregion

    #region public methods
    public virtual void Update()
    {
      onUpdate();
    }
    public virtual void Link()
    {
    }
    public virtual void Trigger(string user)
    {
    }
    public virtual void updateDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
    {

    }
    /// <summary>
    /// Keeps the instance flag and Settings.isTesting in step so both read the same debug state.
    /// </summary>
    public virtual void onDebuggingStateChange(bool state)
    {
      isTesting = state;
      Settings.isTesting = state;
    }
    public virtual void onPlatformDisconnect()
    {
      stopPolling();
    }
    #endregion

    #region transport
    public override object pollingScope { get { return Owner; } }
    #endregion

    #region configuration methods
    /// <summary>
    /// Pairing is marked and onPaired raised before the base applies the values, so a handler sees
    /// hasApplied true even if the base then reports errors.
    /// </summary>
    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      prepareAppliedPairing();

      return base.ApplyConfigurationItems(action, stepId, values);
    }

    private void prepareAppliedPairing()
    {
      onConsole?.Invoke($"[CPLLCSDKPlatformExtension.prepareAppliedPairing] - ControllerId={ControllerId}");

      hasApplied = true;
      onPaired?.Invoke(this);
    }

    /// <summary>
    /// The Update step returns null without marking pairing or applying anything. For other steps
    /// the values go to the base, applied runs only when eDict is empty afterwards, and the result
    /// comes from handleApplyConfigurationItemsReturn rather than from the base call.
    /// </summary>
    protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice device, DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values, Action applied)
    {
      onConsole?.Invoke($"[{_module}.matchPairing({device.Name}, {action}, {stepId})]");

      if(stepId == ConfigurationStepIds.Update) { return null; }
      prepareAppliedPairing();

      base.ApplyConfigurationItems(action, stepId, values);

      if(eDict.Count == 0 && applied != null) { applied.Invoke(); }

      return handleApplyConfigurationItemsReturn();
    }

    /// <summary>
    /// Runs the page's setup in a fixed sequence: read attributes, set up actions and events,
    /// initialize, optionally update, then raise the definition-changed event and call onEnd. A
    /// polled device with hasPolling gets one pollingUpdate only after all of that.
    /// </summary>
    protected void applyPage<T>(T sdk, SOLNOTECBaseDevice polled = null, bool update = false) where T: ICPLLCDevice, ICPLLCDeviceExtension
    {
      onConsole?.Invoke($"[{_module}.applyPage] - [update={update}]");

      sdk.RetrieveAttributes();

      sdk.establishActions();
      sdk.establishEvents();
      sdk.handleInitialization();

      if (update) { sdk.update(); }

      RaiseDefinitionChangedEvent();
      onEnd();

      if (polled != null && polled.hasPolling) { polled.pollingUpdate(); }
    }

    /// <summary>
    /// Turns off the action, event, UI, click, tile, pin and default-placement flags for a
    /// non-serial device. coverType is changed only when one is passed, so null keeps the existing
    /// value.
    /// </summary>
    protected void nativeSettings(string coverType = null)
    {
      onConsole?.Invoke($"{_module}.nativeSettings - coverType={coverType}");

      Settings.isSerial = false;
      Settings.isDevice = true;
      if (coverType != null) { Settings.coverType = coverType; }
      Settings.hasActions = false;
      Settings.hasEvents = false;
      Settings.hasUi = false;
      Settings.hasClick = false;
      Settings.hasTileOnly = false;
      Settings.hasPin = false;
      Settings.defHome = false;
      Settings.defRoom = false;
      Settings.defClick = false;
      Settings.defFeedback = false;
      Settings.defTileOnly = false;
    }

    /// <summary>
    /// Turns on the screen and pin prompts, actions, events and a default room, and turns the other
    /// prompts and feedback forcing off.
    /// </summary>
    protected void pageSettings()
    {
      onConsole?.Invoke($"{_module}.pageSettings");

      Settings.promptScreen = true;
      Settings.promptClick = false;
      Settings.promptFields = false;
      Settings.promptPin = true;
      Settings.promptAuto = false;
      Settings.promptAutoSeconds = false;
      Settings.promptFeedback = false;
      Settings.promptTileOnly = false;
      Settings.promptPolling = false;
      Settings.promptIcons = false;
      Settings.defHome = false;
      Settings.defRoom = true;
      Settings.useOnlyFeedback = false;
      Settings.forceFeedback = false;
      Settings.hasActions = true;
      Settings.hasEvents = true;
    }
    #endregion

    #region helper methods
    /// <summary>
    /// Appends rather than replaces. A null sequence adds nothing, and null values are stored as
    /// empty strings.
    /// </summary>
    protected void establishDisplay(IEnumerable<KeyValuePair<string, string>> display)
    {
      onConsole?.Invoke($"{_module}.establishDisplays");

      var temp = (display ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();

      for (var i = 0; i < temp.Count; i++)
        displayEntries.Add(new[] { $"Display{i + 1}", temp[i].Key, (temp[i].Value ?? string.Empty) });
    }

    /// <summary>
    /// Registers every stored line with Integrator under category "Display", passing its id, title and
    /// current value.
    /// </summary>
    protected void addDisplayLines()
    {
      onConsole?.Invoke($"[{_module}.addDisplayLines] - [Lines={displayEntries.Count}]");

      foreach (var val in displayEntries)
      {
        Integrator.addDisplay(val[0], val[1], "Display", val[2]);
      }
    }

    /// <summary>
    /// Returns a fresh list of title/value pairs in stored order, so changing it leaves displayEntries
    /// untouched.
    /// </summary>
    protected List<KeyValuePair<string, string>> displayLines()
    {
      onConsole?.Invoke($"[{_module}.displayLines] - [Lines={displayEntries.Count}]");

      return displayEntries.Select(x => new KeyValuePair<string, string>(x[1], x[2])).ToList();
    }

    /// <summary>
    /// When overridden to false, setDisplay still stores new text but does not push it live.
    /// </summary>
    protected virtual bool showsDisplay { get { return true; } }
    /// <summary>
    /// Matches the first line whose title equals title exactly, and an unknown title is ignored.
    /// Example: setDisplay("Status", null) on a stored Status line stores an empty string and, if
    /// showsDisplay, sends that value to Integrator.setLive under the line's DisplayN id.
    /// </summary>
    public void setDisplay(string title, string text)
    {
      onConsole?.Invoke($"{_module}.{Device?.Name}.setDisplay - [Title={title}] [Value={text}]");

      var temp = displayEntries.FirstOrDefault(x => x[1] == title);
      if (temp == null)
        return;
      
      temp[2] = text ?? string.Empty;
      if(showsDisplay)
        Integrator?.setLive(temp[0], temp[2]);
    }

    /// <summary>
    /// Pushes every stored value live regardless of showsDisplay.
    /// </summary>
    protected void showDisplay()
    {
      onConsole?.Invoke($"[{_module}.{Device?.Name}.showDisplay] - [Lines={displayEntries.Count}]");

      foreach (var val in displayEntries)
      {
        Integrator?.setLive(val[0], val[2]);
      }
    }
    #endregion

    #region licensing
    /// <summary>
    /// false calls onLicenseExpired and true calls onIsLicensed. Every notification calls one of
    /// the two hooks, even when the state did not change.
    /// </summary>
    public void onLicenseStateChanged(bool state)
    {
      onConsole?.Invoke($"[onLicenseStateChanged(state:{state})]");

      isLicensed = state;
      if (!isLicensed) { onLicenseExpired(); }
      else { onIsLicensed(); }
    }
    #endregion

    private void Console(string message)
    {
      onExtensionConsole?.Invoke(message);
    }
  }

  #region Paired Class
  public class PlatformPair
  {
    public PlatformPair(string key, string objectName)
    {
      Key = key;
      Object = objectName;
    }

    public string Key
    {
      get;
      set;
    }
    public string Object
    {
      get;
      set;
    }

    /// <summary>
    /// Looks for a type named SDK.{domain}, first with Type.GetType, which searches the calling
    /// assembly and mscorlib, then in each loaded assembly, taking the first match. Example: domain
    /// "Shade" looks for "SDK.Shade". The type needs a constructor taking (owner, device, testing).
    /// Null is returned when no type is found.
    /// </summary>
    public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
    {
      string typeName = $"SDK.{domain}";

      Type type = Type.GetType(typeName);
      if (type != null) { return Activator.CreateInstance(type, owner, device, testing); }

      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        type = assembly.GetType(typeName);
        if (type != null) { break; }
      }

      return type == null ? null : Activator.CreateInstance(type, owner, device, testing);
    }
  }
  #endregion
}
