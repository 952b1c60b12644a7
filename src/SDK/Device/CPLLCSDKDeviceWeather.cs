/*
 * Feeds a weather station's readings to a touch-panel page, a featured tile and automation events.
 * The host first calls the establish methods to declare settings, properties, actions and events.
 * RetrieveAttributes then reads the user's limits, units and alert choices into fields under mLock
 * and resets the event states. Each update() redraws the conditions text and the Conditions-page
 * lines from the device's current values, then drives the events from them. The limits kept here
 * are in the user's units, so every reading is converted through the same Celsius choice before it
 * is compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  public partial class CPLLCSDKDeviceWeather : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
  {
    #region Constant
    public const string ceRainStarted = "ceRainStarted";
    public const string ceRainStopped = "ceRainStopped";
    public const string ceLightning = "ceLightning";
    public const string ceWindAbove = "ceWindAbove";
    public const string ceWindBelow = "ceWindBelow";
    public const string ceTempAboveHigh = "ceTempAboveHigh";
    public const string ceTempBelowHigh = "ceTempBelowHigh";
    public const string ceTempBelowLow = "ceTempBelowLow";
    public const string ceTempAboveLow = "ceTempAboveLow";
    public const string ceAlertIssued = "ceAlertIssued";
    public const string ceAlertActive = "ceAlertActive";
    public const string ceAlertsEnded = "ceAlertsEnded";
    public const string ioAlertSeverity = "alertSeverity";
    public const string ioAlertEvents = "alertEvents";
    public const string ioLightningDistance = "lightningDistance";
    public const string ioWindLimit = "windLimit";
    public const string ioTempHigh = "tempHigh";
    public const string ioTempLow = "tempLow";
    public const string ioHumidHigh = "humidityHigh";
    public const string ioHumidLow = "humidityLow";
    public const string ceHumidAboveHigh = "ceHumidAboveHigh";
    public const string ceHumidBelowHigh = "ceHumidBelowHigh";
    public const string ceHumidBelowLow = "ceHumidBelowLow";
    public const string ceHumidAboveLow = "ceHumidAboveLow";
    public const string ioElevation = "elevation";

    private const string extensionName = "Weather";

    /// <summary>
    /// Every name here gets its own issued/ended change-event pair whenever alerts are supported
    /// and events are on, whatever the user selects; AlertEvents refers to entries by index.
    /// </summary>
    private static readonly string[] DefaultAlertEvents =
      { "Tornado Warning", "Severe Thunderstorm Warning", "Flood Warning",
        "Flash Flood Warning", "Winter Storm Warning", "Blizzard Warning",
        "Ice Storm Warning", "High Wind Warning", "Excessive Heat Warning",
        "Tropical Storm Warning", "Hurricane Warning", "Storm Surge Warning",
        "Red Flag Warning", "Extreme Wind Warning", "Tornado Watch",
        "Severe Thunderstorm Watch", "Flood Watch", "Winter Storm Watch",
        "Hurricane Watch", "Tropical Storm Watch", "High Wind Watch" };

    /// <summary>
    /// Case-insensitive. mappedEvent swaps a key for its default name, and establishEvents skips
    /// selected names that are keys here when it creates per-name events.
    /// </summary>
    private static readonly Dictionary<string, string>
      AlertEvents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
        { "Winter Weather Advisory", DefaultAlertEvents[4] },
        { "Freeze Warning", DefaultAlertEvents[4] },
        { "Freeze Watch", DefaultAlertEvents[17] },
        { "Thunderstorm Warning", DefaultAlertEvents[1] },
        { "Thunderstorm Watch", DefaultAlertEvents[15] },
        { "Tornado Warning", DefaultAlertEvents[0] }
      };

    /// <summary>
    /// Array order is the rank: the index of the chosen setting becomes mMinAlertRank, which is
    /// compared with severityRank's 0 to 2.
    /// </summary>
    private static readonly string[] AlertSeverities =
      { "Minor", "Moderate", "Severe" };

    /// <summary>
    /// Sixteen points 22.5 degrees apart, starting at north, indexed by compass().
    /// </summary>
    private static readonly string[] Compass16 = { "N", "NNE", "NE", "ENE",
      "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
    #endregion

    #region Member
    /// <summary>
    /// Guards the settings fields and event state below. RetrieveAttributes, establishEvents,
    /// enableDisableUI and update all take it.
    /// </summary>
    private readonly object mLock = new object();

    /// <summary>
    /// Maps an alert name to its issued/ended change event. establishEvents rebuilds it, and
    /// updateAlertEvents sets each entry to whether any current alert has that name or its alias.
    /// </summary>
    private Dictionary<string, SOLNOTECChangeEvent> mAlertsMap =
      new Dictionary<string, SOLNOTECChangeEvent>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of the per-alert and per-sensor events, kept so that the next establishEvents can remove
    /// them before it rebuilds.
    /// </summary>
    private List<string> mTriggerEntities = new List<string>();

    /// <summary>
    /// Maps a leak sensor's id to its wet/dry event. A null id is stored under the empty string,
    /// both here and in the lookup in updateEvents.
    /// </summary>
    private Dictionary<string, SOLNOTECChangeEvent> mSensorChanges =
      new Dictionary<string, SOLNOTECChangeEvent>();
    /// <summary>
    /// The user's extra alert names, trimmed and distinct ignoring case; establishEvents reads
    /// whatever the last RetrieveAttributes left here.
    /// </summary>
    private List<string> mSelectedAlerts = new List<string>();

    /// <summary>
    /// Filled on the first humidityDefs call, so every Utility call gets the same definition
    /// objects.
    /// </summary>
    private List<UIText> mUITextList;

    // setting
    private long mLightningDistance;       // set by user (miles or kilometers)
    /// <summary>
    /// In mph or km/h, following usesMetric. Zero turns the wind event off.
    /// </summary>
    private long mWindLimit;               // set by user
    /// <summary>
    /// In the user's temperature scale. A null limit leaves its event untouched.
    /// </summary>
    private double? mHighTempLimit;        // set by user
    private double? mLowTempLimit;         // set by user
    /// <summary>
    /// Stored in meters: RetrieveAttributes converts a non-metric entry from feet.
    /// </summary>
    private double? mElevation;            // set by user (meters)
    /// <summary>
    /// Ranges from 0 to 2. Alerts ranked below it are ignored by the issued and active-alerts
    /// events.
    /// </summary>
    private int mMinAlertRank;
    /// <summary>
    /// Null means the next updateAlertEvents is a first pass. Ids are only ever added, so one alert
    /// id fires the issued event at most once until RetrieveAttributes sets this back to null.
    /// </summary>
    private HashSet<string> mActiveAlertIds;

    /// <summary>
    /// Stays false until the first lightning check, which records the current strike time without
    /// triggering. A strike already reported at startup therefore never fires.
    /// </summary>
    private bool mLightningArmed = false;
    private DateTime mLastLightning = DateTime.MinValue;
    /// <summary>
    /// Wind hysteresis state: set at the gust limit and cleared only below 80% of it.
    /// </summary>
    private bool mWindLatched = false;
    #endregion

    #region IDeviceExtension
    /// <summary>
    /// Yields the logger only while the owner is testing, or when there is no owner. Otherwise it
    /// returns null and every onConsole?.Invoke is skipped; the UI extensions get onConsoleMain
    /// directly.
    /// </summary>
    public Action<string> onConsole
    {
      get => (owner?.isTesting ?? true) ? onConsoleMain : null;
      set => onConsoleMain = value;
    }

    // -----------------------------
    // owner
    // -----------------------------
    internal SOLNOTECWeatherDevice device { get; set; }
    internal ICPLLCOwner owner { get; set; }
    internal CPLLCSDKDeviceSettings settings { get; set; }

    // -----------------------------
    // Extension
    // -----------------------------
    private CPLLCSDKExtensionUIScreen extensionUIScreen { get; set; }
    private CPLLCSDKExtensionUIEnableDisable extensionUIEnableDisable { get; set; }
    private CPLLCSDKExtensionUIPinCode extensionUIPinCode { get; set; }
    private CPLLCSDKExtensionUITextDisplay extensionUIConditions { get; set; }
    private CPLLCSDKExtensionUITextList extensionUIForecast { get; set; }
    public Action<string, Exception> onException;
    public Action addAttributes;
    private Action<string> onConsoleMain { get; set; }

    // -----------------------------
    // events
    // -----------------------------
    private SOLNOTECChangeEvent anyRain { get; set; }
    private SOLNOTECChangeEvent anyWind { get; set; }
    private SOLNOTECChangeEvent tempAboveLimit { get; set; }
    private SOLNOTECChangeEvent tempBelowLimit { get; set; }
    private SOLNOTECEvent strikeDetected { get; set; }
    private SOLNOTECEvent newAlert { get; set; }
    private SOLNOTECChangeEvent activeAlerts { get; set; }
    #endregion

    /// <summary>
    /// Construct the extension object.
    /// </summary>
    public CPLLCSDKDeviceWeather(ICPLLCOwner owner, SOLNOTECWeatherDevice device)
    {
      // The enable/disable extension exists only when the settings ask for it. That is why later
      // code reaches it through ?. and treats its absence as enabled.
      try
      {
        // save the parent device
        // initialize the class members
        this.device = device;
        this.owner = owner;
        settings = owner.Settings;

        // create the UI elements
        if (settings.hasEnableDisable)
          extensionUIEnableDisable = new CPLLCSDKExtensionUIEnableDisable(owner, "EnableDisable", 0);

        extensionUIScreen = new CPLLCSDKExtensionUIScreen(owner, device, settings, 10);
        extensionUIPinCode = new CPLLCSDKExtensionUIPinCode(owner, device, settings, 20);
        extensionUIConditions = new CPLLCSDKExtensionUITextDisplay(owner, "Current Conditions", 30, 3);
        extensionUIForecast = new CPLLCSDKExtensionUITextList(owner, "Forecast", 100, 40, false, false);
      }
      catch (Exception ex) { onException?.Invoke($"{this.device?.Name}.CPLLCSDKDeviceWeather.Ctor() has an exception!", ex); }
    }

    #region IDisposable

    /// <summary>
    /// Null-conditional calls cover the enable/disable extension, which may never have been
    /// created.
    /// </summary>
    public void Dispose()
    {
      extensionUIEnableDisable?.Dispose();
      extensionUIScreen?.Dispose();
      extensionUIPinCode?.Dispose();
      extensionUIConditions?.Dispose();
      extensionUIForecast?.Dispose();
    }

    #endregion

    #region ICPLLCDeviceExtension

    public void Link()
    {
      try
      {
        // Wires logging and exception handlers into the UI extensions, then builds the first
        // screens.
        onConsole?.Invoke($"{extensionName}.SOLNOTECDevice.Link() for {device.Name} - {settings.isTesting}");

        // -----------------------------
        // link any controls in main UI
        // -----------------------------
        CPLLCSDKExtensionBase.linkEnableDisable(owner, extensionUIEnableDisable, device, enableDisableUI,
          onConsoleMain, onException, extensionName);

        // -----------------------------
        // link rest of UI to events
        // -----------------------------
        extensionUIScreen.onConsole = onConsoleMain;
        extensionUIScreen.onException += onException;
        extensionUIConditions.onConsole = onConsoleMain;
        extensionUIConditions.onException += onException;
        extensionUIForecast.onConsole = onConsoleMain;
        extensionUIForecast.onException = onException;
        extensionUIForecast.Link(settings.isTesting);
        CPLLCSDKExtensionBase.linkPinCode(owner, extensionUIPinCode, settings, device,
          onConsoleMain, onException, extensionName);

        // -----------------------------
        // handle initial screens
        // -----------------------------
        updateUIInitialize();
        // updateUIInitialize has just set owner.isInitialized, so updateUI does not initialize
        // again. updateUI returns early while the owner is in error, initializing or unlicensed.
        updateUI();
      }
      catch (Exception ex) { onException?.Invoke($"{device.Name}.CPLLCSDKDeviceWeather.Link() has an exception!", ex); }
    }

    public void licenseStateChanged(bool state)
    {
      // The licensed property is true only when the license state is on and the device reports
      // itself available.
      onConsole?.Invoke($"{extensionName}.CPLLCSDKDeviceWeather.licenseStateChanged() for {device.Name} - {state}");

      ((SOLNOTECProperty<bool>)owner.Properties[CPLLCSDKDevice.ioLicensedState]).Value = (state && device.isAvailable);
    }

    public void establishAttributes(Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
    {
      try
      {
        onConsole?.Invoke($"{extensionName}.CPLLCSDKDeviceWeather.establishAttributes() for {device.Name} - {owner.isTesting}");

        // Attributes are declared between beginExtension and endExtension(func), and only for the
        // features the device reports.
        owner.beginExtension();

        // establish the extensions
        extensionUIScreen.establishAttributes();
        extensionUIPinCode.establishAttributes();
        extensionUIEnableDisable?.establishAttributes();
        owner.Integrator.addTempScale();
        // Defaults to 10 and ranges from 0 to 100; updateEvents treats 0 as any distance.
        if (device.hasLightning)
          owner.Integrator.addNumber(ioLightningDistance, "Lightning Strike Distance", "Settings",
            10, 0, 100, false, false);
        // Defaults to 0, which leaves the wind event off until the user sets a gust limit.
        if (device.hasWind)
          owner.Integrator.addNumber(ioWindLimit, "Wind Gust Limit", "Settings",
            0, 0, 200, false, false);
        if (device.hasAlerts)
        {
          // Defaults to the first severity, rank 0, which lets every alert through.
          owner.Integrator.addList(ioAlertSeverity, ioAlertSeverity, "Settings",
            AlertSeverities[0], AlertSeverities, false);
          // A comma-separated list of extra alert names, which RetrieveAttributes splits into
          // mSelectedAlerts.
          owner.Integrator.addString(ioAlertEvents, ioAlertEvents, "Settings",
            string.Empty, false, false);
        }

        if (device.hasTemperature)
        {
          // The temperature limits are strings, so a blank entry can leave the limit unset rather
          // than fixed at a number.
          owner.Integrator.addString(ioTempHigh, "High Temperature Limit", "Settings",
            string.Empty, false, false);
          owner.Integrator.addString(ioTempLow, "Low Temperature Limit", "Settings",
            string.Empty, false, false);
        }
        // Adds the humidity, UV and rain limit attributes described by humidityDefs.
        Utility.refreshHumidityAttrs(owner, humidityDefs(), onConsole);

        // Elevation is asked for only when the station reports station-level pressure, which
        // pressure() then reduces to sea level.
        if (device.hasPressure && device.isStationPressure)
          owner.Integrator.addString(ioElevation, "Elevation", "Settings", string.Empty,
            false, false);

        // invoke the add attributes delegate, if any
        addAttributes?.Invoke();

        // indicate initialization complete
        owner.endExtension(func);
      }
      catch (Exception ex) { onException?.Invoke($"{device.Name}.CPLLCSDKDeviceWeather.establishAttributes() has an exception!", ex); }
    }

    public void RetrieveAttributes()
    {
      onConsole?.Invoke($"{extensionName}.CPLLCSDKDeviceWeather.RetrieveAttributes() for {device.Name}!");

      // retrieve the settings, if configured
      extensionUIPinCode?.retrieveAttributes();
      // Mirrors whether a pin code is configured into the shared settings, which openUI passes to
      // the page header.
      settings.hasPin = extensionUIPinCode?.hasPinCode == true;
      extensionUIScreen?.retrieveAttributes();

      // retrieve the extensions
      extensionUIEnableDisable?.retrieveAttributes();
      // A missing enable/disable extension counts as enabled.
      enableDisableUI(extensionUIEnableDisable?.State ?? true);

      // lock
      lock (mLock)
      {
        // read the temperature scale
        // read the other attributes
        settings.tempScale = owner.Integrator.getString(CPLLCSDKDevice.ioTempScale);
        // Features the device lacks get 0 or null, so the checks in updateEvents skip them.
        mLightningDistance = device.hasLightning ? owner.Integrator.getLong(ioLightningDistance) : 0;
        mWindLimit = device.hasWind ? owner.Integrator.getLong(ioWindLimit) : 0;
        mHighTempLimit = device.hasTemperature ? CPLLCSDKDeviceWeather.rawValue(owner.Integrator.getString(ioTempHigh)) : null;
        mLowTempLimit = device.hasTemperature ? CPLLCSDKDeviceWeather.rawValue(owner.Integrator.getString(ioTempLow)) : null;
        double? elevation = device.isStationPressure
          ? CPLLCSDKDeviceWeather.rawValue(owner.Integrator.getString(ioElevation)) : null;
        // A non-metric entry is taken as feet. For example, 1000 becomes 304.8 meters, while a
        // metric entry is kept as meters.
        mElevation = elevation.HasValue ? (usesMetric() ? elevation.Value : (elevation.Value * 0.3048)) : (double?)null;

        onConsole?.Invoke($"{extensionName}.SOLNOTECDevice.RetrieveAttributes() for {device.Name} - {settings.tempScale}, {mLightningDistance}, {mWindLimit}, {mHighTempLimit}, {mLowTempLimit}");

        // The index of the chosen severity. An unknown or null choice gives IndexOf -1, which
        // Math.Max turns into 0. For example, "Moderate" gives 1, which drops alerts that
        // severityRank scores 0.
        mMinAlertRank = device.hasAlerts
          ? Math.Max(0, Array.IndexOf(AlertSeverities, owner.Integrator.getString(ioAlertSeverity) ?? string.Empty)) : 0;
        // Makes the next alert pass a first pass, so alerts already active after a settings change
        // do not fire as newly issued.
        mActiveAlertIds = null;
        // For example, "Frost Advisory, ,frost advisory" yields the single entry "Frost Advisory":
        // blanks are dropped and duplicates collapse ignoring case.
        mSelectedAlerts = device.hasAlerts
          ? (owner.Integrator.getString(ioAlertEvents) ?? string.Empty).Split(',')
              .Select(e => e.Trim()).Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
          : new List<string>();

        // clear the data structures
        foreach (var ev in mAlertsMap.Values)
          ev.Reset();
        // All change events are reset and the wind latch cleared, so the update() at the end of
        // this block evaluates them against the new limits.
        foreach (var ev in mSensorChanges.Values)
          ev.Reset();
        activeAlerts?.Reset();
        Utility.resetHumidity(owner, humidityDefs(), onConsole);
        tempAboveLimit?.Reset();
        tempBelowLimit?.Reset();
        anyWind?.Reset();

        // set the flag for automatic change event processing
        mWindLatched = false;

        // update the information
        update();
      }
    }

    /// <summary>
    /// The limit definitions for humidity, UV and rain, created once.
    /// </summary>
    private List<UIText> humidityDefs()
    {
      // The list is built once. Its delegates read the device at call time, so the cached entries
      // stay current.
      if (mUITextList != null)
        return mUITextList;

      // Unit text shown in the rain descriptions; the rain values themselves come through
      // rainValue in the user's units.
      string rainUnits = "in or mm";

      mUITextList = new List<UIText>
      {
        new UIText
        {
          // The low-humidity entry is marked inverted and puts its below-low event in the above
          // slot, so its limit works on falling humidity.
          attributeName = ioHumidHigh,
          label = "High Humidity Limit",
          isSupported = humiditySupported,
          value = humidityValue,
          description = "Humidity above this limit (%)",
          aboveEventId = "HumidAboveHigh",
          aboveEventName = ceHumidAboveHigh,
          belowEventId = "HumidBelowHigh",
          belowEventName = ceHumidBelowHigh
        },
        new UIText
        {
          attributeName = ioHumidLow,
          label = "Low Humidity Limit",
          isSupported = humidityLowSupported,
          value = humidityLowValue,
          isInverted = true,
          description = "Humidity below this limit (%)",
          aboveEventId = "HumidBelowLow",
          aboveEventName = ceHumidBelowLow,
          belowEventId = "HumidAboveLow",
          belowEventName = ceHumidAboveLow
        },
        // UV
        new UIText { attributeName = "uvHigh", label = "UV", isSupported = uvSupported,
          value = uvValue, description = "UV index above this limit", aboveEventId = "UVAboveHigh",
          aboveEventName = "ceUVAboveHigh", belowEventId = "UVBelowHigh", belowEventName = "ceUVBelowHigh" },
        // Rain
        new UIText { attributeName = "rainHourHigh", label = "Rain/Hour", isSupported = rainHourSupported,
          value = rainHourly, description = "Rain per hour above this limit (" + rainUnits + ")", aboveEventId = "RainHourAbove",
          aboveEventName = "ceRainHourAbove", belowEventId = "RainHourBelow", belowEventName = "ceRainHourBelow" },
        new UIText { attributeName = "rainDayHigh", label = "Rain/Day", isSupported = rainDaySupported,
          value = rainDaily, description = "Rain per day above this limit (" + rainUnits + ")", aboveEventId = "RainDayAbove",
          aboveEventName = "ceRainDayAbove", belowEventId = "RainDayBelow", belowEventName = "ceRainDayBelow" }
      };
      // Later calls return this same list.
      return mUITextList;
    }

    private static double? rawValue(string s)
    {
      // Parses a limit string into a nullable double, so a limit with no number leaves its event
      // untouched.
      return Utility.getNullableDouble(s);
    }

    public void establishProperties()
    {
      try
      {
        onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.establishProperties() for {device.Name}");

        // The licensed property starts true; update() later overwrites it with the device's
        // availability.
        owner.Base.establishPropertiesUI();
        owner.Base.establishPropertiesMain();
        owner.Properties[CPLLCSDKDevice.ioLicensedState] = new SOLNOTECProperty<bool>(owner, CPLLCSDKDevice.ioLicensedState)
        { Value = true };
        extensionUIEnableDisable?.establishProperties();
        extensionUIPinCode?.establishProperties();
        extensionUIConditions.establishProperties();
        extensionUIForecast.establishProperties();
      }
      catch (Exception ex) { onException?.Invoke($"{device.Name}.SOLNOTECDeviceWeather.establishProperties() has an exception!", ex); }
    }

    public void establishActions()
    {
      // Only the enable/disable and pin-code extensions add actions.
      onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.establishActions() for {device.Name}");

      extensionUIEnableDisable?.establishActions();
      extensionUIPinCode?.establishActions();
    }

    public void establishEvents()
    {
      // Runs under mLock. It removes every previously registered event, fixed and per-name, and
      // clears the maps before recreating them. When hasEvents is off it returns with every event
      // left null, so the ?. updates elsewhere do nothing.
      lock (mLock)
      {
        try
        {
          onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.establishEvents() for {device.Name}");

          extensionUIEnableDisable?.establishEvents();
          extensionUIPinCode?.establishEvents();

          // These ids match the fixed ids created below, so a second call removes them before it
          // registers them again.
          var events = new List<string> {
            "RainStarted",
            "RainStopped",
            "Lightning",
            "WindAbove",
            "WindBelow",
            "TempAboveHigh",
            "TempBelowHigh",
            "TempBelowLow",
            "TempAboveLow",
            "AlertIssued",
            "ActiveAlertsChanged",
            "ActiveAlerts"
          };

          foreach (var e in events)
            SOLNOTECEvent.Remove(owner, e);

          anyRain = null; anyWind = null; tempAboveLimit = null; tempBelowLimit = null;
          strikeDetected = null;
          // Per-alert and per-sensor ids vary with the settings and sensors, so they are removed
          // from the list saved on the previous call.
          foreach (var id in mTriggerEntities)
            SOLNOTECEvent.Remove(owner, id);
          Utility.clearHumidity(owner, humidityDefs(), onConsole);
          mTriggerEntities.Clear();
          mAlertsMap.Clear();
          mSensorChanges.Clear();
          newAlert = null;
          activeAlerts = null;

          // events/triggers exist?
          if (!settings.hasEvents)
            return;
          // create the events
          if (device.hasRain)
            anyRain = createChangeEvent("RainStarted", ceRainStarted, "RainStopped", ceRainStopped);
          // Wind has a single pair; updateEvents feeds it the latched state, not the raw gust.
          if (device.hasWind)
            anyWind = createChangeEvent("WindAbove", ceWindAbove, "WindBelow", ceWindBelow);
          if (device.hasTemperature)
          {
            // Two pairs: one crosses the high limit and one crosses the low limit.
            tempAboveLimit = createChangeEvent("TempAboveHigh", ceTempAboveHigh, "TempBelowHigh", ceTempBelowHigh);
            tempBelowLimit = createChangeEvent("TempBelowLow", ceTempBelowLow, "TempAboveLow", ceTempAboveLow);
          }

          if (device.hasAlerts)
          {
            // Follows whether any alert at or above the severity minimum is active.
            activeAlerts = createChangeEvent("ActiveAlertsChanged", ceAlertActive,
              "ActiveAlerts", ceAlertsEnded);
            // A single trigger rather than a pair: updateAlertEvents fires it once for each newly
            // seen relevant alert id.
            newAlert = new SOLNOTECEvent(owner, "AlertIssued", ceAlertIssued, true);
            newAlert.onConsole = onConsoleMain;
            newAlert.onException = onException;

            // One pair per default name plus each selected name that is not an AlertEvents key.
            // Ids come from SOLNOTECEvent.id with an "Alert_" prefix, and the ended event adds
            // "_ended".
            foreach (var alertName in DefaultAlertEvents.Concat(mSelectedAlerts.Where(e => !AlertEvents.ContainsKey(e))))
            {
              string id = SOLNOTECEvent.id("Alert_", alertName);
              mAlertsMap[alertName] = createChangeEvent(id, $"{alertName} issued",
                $"{id}_ended", $"{alertName} ended");
              mTriggerEntities.Add(id);
              mTriggerEntities.Add($"{id}_ended");
            }
          }

          if (device.hasSensors)
          {
            // Only leak sensors get wet/dry events; other sensor kinds appear only as page lines.
            foreach (var sensor in device.sensors.Where(s =>
              s.kind == SOLNOTECWeatherSensorKind.leak))
            {
              string id = SOLNOTECEvent.id("Sensor_", sensor.id);
              mSensorChanges[sensor.id ?? string.Empty] = createChangeEvent(id,
                $"{sensor.name} wet", $"{id}Dry", $"{sensor.name} dry");
              mTriggerEntities.Add(id);
              mTriggerEntities.Add($"{id}Dry");
            }
          }

          // createChangeEvent is passed as the factory for the humidity, UV and rain limit events.
          Utility.enableEvents(humidityDefs(), createChangeEvent, onConsole);

          if (device.hasLightning)
          {
            // A one-shot trigger; updateEvents fires it for each new strike within the distance
            // limit.
            strikeDetected = new SOLNOTECEvent(owner, "Lightning",
              ceLightning, true);
            strikeDetected.onConsole = onConsoleMain;
            strikeDetected.onException = onException;
          }
        }
        catch (Exception ex) { onException?.Invoke($"{device.Name}.SOLNOTECDeviceWeather.establishEvents() has an exception!", ex); }
      }
    }

    private SOLNOTECChangeEvent createChangeEvent(string id,
      string name, string falseId, string falseName)
    {
      // Every change event gets the raw logger and exception handler, so the events log through
      // onConsoleMain without the testing check.
      return SOLNOTECChangeEvent.create(owner, id,
          name, falseId, falseName, onConsoleMain, onException);
    }

    public void handleInitialization()
    {
      // Redraws everything; update() itself returns early until the owner has finished
      // initializing and is licensed.
      onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.handleInitialization() for {device.Name}");

      // update the UI
      update();
    }
    #endregion

    public void enableDisableUI(bool state)
    {
      onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.enableDisableUI() for {device.Name} - {state}");

      // The page and the featured tile are swapped together under mLock: the full Conditions page
      // when enabled, the disabled page otherwise.
      lock (mLock)
      {
        // show the UI
        CPLLCSDKExtensionBase.showUI(owner, state ? openUI() : closedUI(), state, onConsole);
        // update the featured tile
        showWeatherTile(state);
      }
    }

    private string openUI()
    {
      // A missing pin-code extension contributes nothing, because concatenating a null string in
      // C# adds an empty string.
      onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.openUI() for {device.Name} - {settings.hasHome}, {settings.hasRoom}, {settings.hasTileOnly}, {settings.hasPin}");

      // open UI page
      return CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, false, settings.hasTileOnly, settings.hasPin) +
        // station page header
        CPLLCSDKUIX.uiPageBegin("Conditions") +
        // pin code and forecast lines
        extensionUIPinCode?.createUI(15) +
        extensionUIForecast.createUI(12) +
        // section footer
        CPLLCSDKUIX.uiPageEnd() +
        // UI end
        CPLLCSDKUIX.uiFooter(string.Empty);
    }

    private string closedUI()
    {
      // The page shown while the station is disabled.
      return CPLLCSDKExtensionBase.disabledUI(settings, device, onConsole, extensionName);
    }

    private void showWeatherTile(bool state)
    {
      // A disabled station points its tile at "noLink".
      string source = state ? tileSource() : "noLink";
      onConsole?.Invoke($"{extensionName}.showWeatherTile() for {device.Name} - {source}");
      CPLLCSDKExtensionBase.showTile(owner, settings.iconOpen, settings.uiTitle, source, onConsole);
    }

    /// <summary>
    /// One choice drives every unit: when the user's setting resolves to Celsius, wind, rain,
    /// lightning and elevation are metric as well.
    /// </summary>
    private bool usesMetric() => settings.isCelsius(device.isCelsius);

    private string temperature(double degrees)
    {
      // Converts from the device's scale to the user's and appends C or F. The number is printed
      // unrounded.
      bool toCelsius = usesMetric();
      degrees = CPLLCSDKExtensionBase.convertTemperature(degrees, device.isCelsius, toCelsius);
      return string.Format("{0}{1}",
        degrees, toCelsius ? "C" : "F");
    }

    /// <summary>
    /// The same conversion without the unit letter, so it can be compared with the temperature
    /// limits.
    /// </summary>
    private double tempValue(double degrees) =>
      CPLLCSDKExtensionBase.convertTemperature(degrees, device.isCelsius, usesMetric());

    /// <summary>
    /// Station wind speeds are treated as meters per second. For example, 10 gives 22.3694 mph or
    /// 36 km/h, unrounded.
    /// </summary>
    private double windValue(double speed)
    {
      // convert meters per second to miles per hour
      if (!usesMetric())
        return speed * 2.23694;
      return speed * 3.6;  // metric ms to kmh
    }

    private string windSpeed(double speed)
    {
      return string.Format("{0}{1}",
        windValue(speed), usesMetric() ? "km/hr" : "mph");
    }

    /// <summary>
    /// Converts millimeters to inches (two decimals) or keeps millimeters (one decimal). For
    /// example, 12.7 gives 0.5 inches, and 12.34 gives 12.3 mm.
    /// </summary>
    private double rainValue(double rate)
    {
      if (!usesMetric())
        return Math.Round(rate / 25.4, 2);
      return Math.Round(rate, 1);
    }

    /// <summary>
    /// For display: 12.7 mm shows as "0.50in" non-metric, while metric prints the raw millimeter
    /// value.
    /// </summary>
    private string rainRate(double rate)
    {
      if (!usesMetric())
        return string.Format("{0:F2}in", rate / 25.4);
      return string.Format("{0}mm", rate);
    }

    /// <summary>
    /// Station distances are treated as kilometers. For example, 16 gives 9.941936 miles
    /// non-metric, so the user's distance limit is compared in the same units.
    /// </summary>
    private double lightningValue(long distance)
    {
      // convert kilometers to miles
      if (!usesMetric())
        return distance * 0.621371;
      return distance;
    }

    private string lightningDistance(long kilometers)
    {
      return string.Format("{0}{1}",
        lightningValue(kilometers),
        usesMetric() ? "km" : "mi");
    }

    private string pressure()
    {
      // The units text is trimmed and compared ignoring case. Only millibars ("mb" or "hPa") take
      // the converted, fixed-decimal branches.
      string units = (device.pressureUnits ?? string.Empty).Trim();
      bool millibars = units.Equals("mb", StringComparison.OrdinalIgnoreCase)
        || units.Equals("hPa", StringComparison.OrdinalIgnoreCase);
      double value = device.pressure;
      double? elevation = elevationMeters();
      // The sea-level reduction applies only to station-level readings with a known elevation,
      // from the user or from the device.
      if (device.isStationPressure && elevation.HasValue)
        value = seaLevel(value, elevation.Value);
      // For example, 1013.25 times 0.02953 gives "29.92". The number is printed without a unit.
      if (millibars && !usesMetric())
        return string.Format("{0:F2}", value * 0.02953); // miliBars to inches of Mercury
      if (millibars)
        return string.Format("{0:F1}", value);
      // Any other units print the value followed by the units text; Trim drops the trailing space
      // when units are empty.
      return string.Format("{0}{1}", value, units).Trim();
    }

    // the elevation used to sea-level the barometer reading: the station's
    // stated elevation (set by user), else the elevation the station reports
    private double? elevationMeters()
    {
      // The user's elevation wins over the device's reported one. With neither, the result is
      // null.
      if (mElevation.HasValue)
        return mElevation;
      return device.hasElevation ? (double?)device.elevation : null;
    }

    // the pressure at sea level: the station-level pressure pulled up from the
    // station's elevation with the hypsometric equation
    private double seaLevel(double pressure, double elevation)
    {
      // For example, 900 at 1000 m and 15 C: the base is 1 - 6.5/294.65, about 0.97794, and raised
      // to -5.257 it is about 1.1244, giving roughly 1012.
      double celsius = device.hasTemperature
        ? CPLLCSDKExtensionBase.convertTemperature(device.temperature, device.isCelsius, true)
        : 15;    // no temperature reported: assume 15 C
      return pressure * Math.Pow(1 - 0.0065 * elevation / (celsius + 0.0065 * elevation + 273.15),
        -5.257);
    }

    // compass bearing (degrees) -> 16-point compass name (North = 0)
    private static string compass(long degrees)
    {
      // Normalizes negative and large bearings first: -30 becomes 330, 330/22.5 is 14.67, which
      // rounds to 15, "NNW". 350 rounds to 16, and %16 wraps it to "N". Math.Round rounds
      // midpoints to even, so 11.25 degrees gives "N".
      long d = ((degrees % 360) + 360) % 360;
      return Compass16[(int)Math.Round(d / 22.5) % 16];
    }

    public void update()
    {
      onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.update() for {device.Name} - {device}");

      // Nothing is drawn or fired while the owner is in error, initializing or unlicensed.
      if (owner.Base._hasError || owner.initializing || !owner.isLicensed)
        return;

      lock (mLock)
      {
        try
        {
          // Property changes inside this block are batched, so the license state, conditions text
          // and page lines go out together.
          using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
          {
            ((SOLNOTECProperty<bool>)owner.Properties[CPLLCSDKDevice.ioLicensedState]).Value = device.isAvailable;

            updateConditions();
            extensionUIForecast.setLines(composeLines());
          }

          // The tile and events are handled after the batch closes; events are fired even when the
          // tile is in its disabled state.
          showWeatherTile(extensionUIEnableDisable?.State ?? true);

          updateEvents();
        }
        catch (Exception ex) { onException?.Invoke($"{device.Name}.SOLNOTECDeviceWeather.update() has an exception!", ex); }
      }
    }

    // the summary shown in the conditions display
    private void updateConditions()
    {
      // An unavailable device shows "No data" and leaves the other lines empty.
      if (!device.isAvailable)
      {
        extensionUIConditions.setText("No data", string.Empty, string.Empty, string.Empty);
        return;
      }
      // Rain overrides the station's condition text. With no condition text the headline falls
      // back to "Current Conditions".
      string headline = device.hasRain && device.isRaining ? "Raining"
        : (string.IsNullOrEmpty(device.conditions) ? "Current Conditions"
          : device.conditions);
      string temps = device.hasTemperature ? temperature(device.temperature) : string.Empty;
      string humid = device.hasHumidity ? $"{device.humidity}% humidity" : string.Empty;
      string wind = device.hasWind
        ? $"Wind {windSpeed(device.windSpeed)} {compass(device.windDirection)}, gusting {windSpeed(device.windGust)}"
        : string.Empty;
      // The temperature and humidity share the second line; Trim removes the gap when either is
      // missing.
      extensionUIConditions.setText(headline, (temps + "  " + humid).Trim(), wind, string.Empty);
    }

    // every Conditions-page line, in display order
    private List<string> composeLines()
    {
      // An unavailable device yields an empty list, so the forecast list is cleared.
      var lines = new List<string>();
      if (!device.isAvailable)
        return lines;

      string tempLine = device.hasTemperature ? temperature(device.temperature) : string.Empty;
      if (device.hasHumidity)
        tempLine = tempLine == string.Empty
          ? $"{device.humidity}% humidity"
          : $"{tempLine}  {device.humidity}% humidity";
      if (tempLine != string.Empty)
        lines.Add(string.IsNullOrEmpty(device.conditions)
          ? tempLine : device.conditions + " - " + tempLine);

      // Calm means both speed and gust are below 1 in the user's units.
      if (device.hasWind)
        lines.Add(windValue(device.windSpeed) < 1 && windValue(device.windGust) < 1
          ? "Wind is Calm"
          : $"Wind {windSpeed(device.windSpeed)} {compass(device.windDirection)}, gusting {windSpeed(device.windGust)}");

      if (device.hasAlerts)
      {
        // Every station alert is listed, whatever its severity. An end time of DateTime.MinValue
        // means open-ended, so no "until" is shown.
        foreach (var alert in device.alerts)
          lines.Add(alert.end == DateTime.MinValue
            ? "Alert: " + alert.eventName
            : string.Format("Alert: {0} {{ until {1} }}",
                alert.eventName, alert.end));
      }

      if (device.hasRain)
      {
        lines.Add("Rain today " + rainRate(device.rainToday));
        // A rate line appears only while rain is falling.
        if (device.rainRate > 0)
          lines.Add($"Rain at {rainRate(device.rainRate)} per hour {{ needs refresh }}");
      }

      // The wording depends on whether the reading was reduced: it was when the device reports
      // sea-level pressure, or when a station reading has an elevation to reduce with.
      if (device.hasPressure)
        lines.Add((!device.isStationPressure || elevationMeters().HasValue)
          ? $"Barometer at the elevation set {{ in settings }} at {pressure()}"
          : $"Barometer at the station at {pressure()}");

      if (device.hasUV)
        lines.Add($"UV index at {device.uv} {{ needs refresh }}");
      if (device.hasSolarRadiation)
        lines.Add($"{device.solarRadiation} watts per square meter of sunlight {{ needs refresh }}");
      if (device.hasLightLevel)
        lines.Add($"{device.lightLevel} lux of ambient light {{ needs refresh }}");

      // DateTime.MinValue means no strike has been reported.
      if (device.hasLightning)
        lines.Add(device.lightningTime == DateTime.MinValue
          ? "No lightning detected"
          : $"Strike at {lightningDistance(device.lightningDistance)} at {device.lightningTime} with {device.lightningCount} today {{ needs refresh }}");

      if (device.hasBattery)
        lines.Add($"Battery at {device.batteryVolts} volts {{ needs refresh }}");

      if (device.hasSensors)
      {
        // Only sensors marked as used are listed; sensor kinds not handled by the switch add no
        // line.
        foreach (var sensor in device.sensors.Where(s => s.isUsed))
        {
          switch (sensor.kind)
          {
            case SOLNOTECWeatherSensorKind.temperature:
              // A negative humidity means the temperature sensor has no humidity reading.
              lines.Add(sensor.humidity >= 0
                ? $"{sensor.name} at {temperature(sensor.temperature)} and {sensor.humidity} {{ humidity }}"
                : $"{sensor.name} {temperature(sensor.temperature)}");
              break;
            case SOLNOTECWeatherSensorKind.soilMoisture:
              lines.Add($"{sensor.name} at {sensor.value}% {{ soil moisture }}");
              break;
            case SOLNOTECWeatherSensorKind.leak:
              lines.Add($"{sensor.name} {(sensor.isWet ? "Wet" : "Dry")}");
              break;
            case SOLNOTECWeatherSensorKind.airQuality:
              lines.Add($"{sensor.name} air quality {sensor.value}");
              break;
          }
        }
      }

      // A missing update time omits the line; the provider is named when the device has a
      // manufacturer.
      if (device.updated != DateTime.MinValue)
        lines.Add(string.IsNullOrEmpty(device.Manufacturer)
          ? $"Conditions updated at {device.updated} {{ needs refresh }}"
          : $"Conditions updated at {device.updated} and provided by {device.Manufacturer}");

      // forecast (if available)
      string day;
      // A negative precipitation chance omits the rain percentage.
      if (device.hasForecast)
        foreach (var fc in device.forecast)
        {
          day = fc.date.Date == DateTime.Today ? "Today"
            : fc.date.ToString("ddd dd MMM");
          lines.Add(fc.precipChance < 0
            ? $"{day}: {fc.conditions} - {temperature(fc.high)}, {temperature(fc.low)}"
            : $"{day}: {fc.conditions} - {temperature(fc.high)}, {temperature(fc.low)}, {fc.precipChance}% chance of rain");
        }

      return lines;
    }

    private void updateEvents()
    {
      // Events are not driven while the device is unavailable or the station is disabled.
      if (!device.isAvailable)
        return;
      if (!(extensionUIEnableDisable?.State ?? true))
        return;

      if (device.hasRain)
        anyRain?.Update(device.isRaining);

      if (device.hasTemperature)
      {
        // Converted into the user's scale, the same scale the limits were entered in.
        double temp = tempValue(device.temperature);
        if (mHighTempLimit.HasValue)
          tempAboveLimit?.Update(temp > mHighTempLimit.Value);
        if (mLowTempLimit.HasValue)
          tempBelowLimit?.Update(temp < mLowTempLimit.Value);
      }
      Utility.updateHumidity(humidityDefs(), onConsole);

      if (device.hasWind && mWindLimit > 0)
      {
        // For example, with a limit of 40, a gust of 40 latches; 35 stays latched because it is
        // not below 32; 31 clears the latch.
        double gust = windValue(device.windGust);
        if (gust >= mWindLimit)
          mWindLatched = true;
        else if (gust < mWindLimit * 0.8)
          mWindLatched = false;
        anyWind?.Update(mWindLatched);
      }

      if (device.hasAlerts)
        updateAlertEvents();

      // Only leak sensors that had an event created in establishEvents are updated.
      if (device.hasSensors)
        foreach (var sensor in device.sensors.Where(s => s.kind == SOLNOTECWeatherSensorKind.leak))
          if (mSensorChanges.TryGetValue(sensor.id ?? string.Empty, out var ev))
            ev.Update(sensor.isWet);

      if (device.hasLightning)
      {
        // Acts only on the first check or when the strike time changes. For example, a 10-mile
        // limit with a 15 km strike gives 9.32 miles, which is in range.
        if (!mLightningArmed || device.lightningTime != mLastLightning)
        {
          bool startup = !mLightningArmed;
          mLightningArmed = true;
          mLastLightning = device.lightningTime;
          bool inRange = mLightningDistance == 0
            || lightningValue(device.lightningDistance) <= mLightningDistance;
          onConsole?.Invoke($"{extensionName}.update() for {device.Name} - lightning {device.lightningDistance}, inRange {inRange}, startup {startup}");
          if (inRange && !startup)
            strikeDetected?.Trigger();
        }
      }
    }

    // alert events: a relevant alert not seen before fires issued, the active
    // alerts event follows whether any relevant alert exists, and each alert
    // event's change event follows whether an alert of that name is active
    private void updateAlertEvents()
    {
      // Only alerts at or above the severity minimum count for the issued and active-alerts
      // events.
      var relevant = device.alerts.Where(alertSeverityRelevant).ToList();

      // on the first post-initialization pass, alerts already active get no
      // issued trigger - only alerts that start afterwards
      bool firstPass = mActiveAlertIds == null;
      if (firstPass)
        mActiveAlertIds = new HashSet<string>();
      onConsole?.Invoke($"{extensionName}.SOLNOTECDeviceWeather.updateAlertEvents() for {device.Name} - {relevant.Count}/{device.alerts.Count} alert(s), rank {mMinAlertRank}, first pass {firstPass}");

      // HashSet.Add returns false for ids already seen, so each id fires once. Alerts with no id
      // share the empty-string entry.
      foreach (var alert in relevant)
        if (mActiveAlertIds.Add(alert.id ?? string.Empty) && !firstPass)
          newAlert?.Trigger();

      // True while at least one relevant alert exists.
      activeAlerts?.Update(relevant.Count > 0);

      // Per-name events use every current alert, whatever its severity, with alias names mapped
      // to their default names and names matched ignoring case.
      var active = new HashSet<string>(
        device.alerts.Select(a => mappedEvent(a.eventName)),
        StringComparer.OrdinalIgnoreCase);
      foreach (var feed in mAlertsMap)
        feed.Value.Update(active.Contains(feed.Key));
    }

    // the mapped alert event for an event name, else the name itself
    private static string mappedEvent(string eventName)
    {
      // Trims the name; names with no entry in AlertEvents come back as they are.
      string name = (eventName ?? string.Empty).Trim();
      string mapped;
      if (!AlertEvents.TryGetValue(name, out mapped))
        return name;
      return mapped;
    }

    // rank of the station's own severity for an alert
    private static int severityRank(string severity)
    {
      // Case-insensitive. "extreme" and "severe" share rank 2, "moderate" is 1, and anything else,
      // including null, is 0.
      string s = (severity ?? string.Empty).Trim().ToLowerInvariant();
      if (s == "extreme" || s == "severe")
        return 2;
      if (s == "moderate")
        return 1;
      return 0;
    }

    /// <summary>
    /// A station alert counts when its severity rank is at or above the
    /// selected minimum.
    /// </summary>
    private bool alertSeverityRelevant(SOLNOTECWeatherAlert alert)
    {
      // For example, with minimum rank 1, a "Minor" or unrated alert is skipped.
      return severityRank(alert.severity) >= mMinAlertRank;
    }

    public void updateUIInitialize()
    {
      onConsole?.Invoke($"{extensionName}.SOLNOTECDevice.updateUIInitialize() for {device.Name} - {settings.uiTitle}");

      // Sets the page title and initializes every UI extension in one batched update.
      using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
      {
        // set title
        ((SOLNOTECProperty<string>)owner.Properties[CPLLCSDKDevice.ioUIHeader]).Value = settings.uiTitle;
        // initialize the UIs
        extensionUIEnableDisable?.initializeUI();
        extensionUIPinCode?.initializeUI();
        extensionUIConditions.initializeUI();
        extensionUIForecast.initializeUI();
      }

      showWeatherTile(extensionUIEnableDisable?.State ?? true);
      // Marks the owner initialized so that updateUI does not repeat this work.
      owner.isInitialized = true;
    }

    public void updateUI()
    {
      try
      {
        // Same guards as update(), then a lazy first-time initialization, a pin-code refresh and a
        // full update.
        onConsole?.Invoke($"{extensionName}.SOLNOTECDevice.updateUI() for {device.Name} - Error? {owner.Base._hasError}, Initializing? {owner.initializing}, Licensed? {owner.isLicensed}, Enabled? {owner.isEnabled}");

        // if device error, don't continue
        // if still initializing, don't continue
        // if not licensed, don't continue
        if ((owner.Base._hasError) || (owner.initializing) || (!owner.isLicensed))
          return;

        if (!owner.isInitialized)
          updateUIInitialize();

        using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
        {
          extensionUIPinCode?.updateUI(true, true);
        }

        update();
      }
      catch (Exception ex) { onException?.Invoke($"{extensionName}.SOLNOTECDevice.updateUI() for {device.Name} has an exception", ex); }
    }

    // -------------------
    // Internal Delegates
    // -------------------
    private bool humiditySupported() => device.hasHumidity;
    /// <summary>
    /// These delegates read live device values each time they are called. Both humidity entries use
    /// the same reading and differ only in their limits.
    /// </summary>
    private double humidityValue() => device.humidity;
    private bool humidityLowSupported() => device.hasHumidity;
    private double humidityLowValue() => device.humidity;
    private bool uvSupported() => device.hasUV;
    private double uvValue() => device.uv;
    private bool rainHourSupported() => device.hasRain;
    /// <summary>
    /// The rain values pass through rainValue, so they are compared in inches or millimeters to
    /// match the user's limits.
    /// </summary>
    private double rainHourly() => rainValue(device.rainRate);
    private bool rainDaySupported() => device.hasRain;
    private double rainDaily() => rainValue(device.rainToday);

    /// <summary>
    /// Only gives Utility's limit-definition members a local name for the humidityDefs list.
    /// </summary>
    private sealed class UIText : Utility
    {
    }
  }
}
