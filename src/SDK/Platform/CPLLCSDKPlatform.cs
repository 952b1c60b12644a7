/*
 * Acts as the parent driver entity that builds its configuration, pairs each hub device as a child
 * driver entity and keeps the set of child entities in sync with the host. Configuration applies
 * reach ApplyConfigurationItems, which reads values through the Integrator, sets the native-mode
 * flags and queues background swaps for any flag that changed. Pairing goes through pairDevice and
 * establishPairedDevice, which stage entities in PendingAdds and PendingRemoves; onEnd later hands
 * those lists to UpdateSubControllers and publishes ManagedDevices. Swaps unpair, publish, wait
 * two seconds, then re-establish. Several locks guard the shared maps, and the volatile disposing
 * flag makes background work stop once Dispose has begun. Subclasses call beginPlatform, then
 * optionally establishSerial, then endPlatform before any configuration arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Lock nesting seen in this class: swapLock is taken before pairedLock and entityLock,
    /// linkLock before both of those, and saveLock before entityLock; pairedLock and entityLock are
    /// never held at the same time.
    /// </summary>
    public class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity, SOLNOTEC.SDK.Platform.Interfaces.IPlatform, SOLNOTEC.SDK.ICPLLCConfigurable
    {
        /// <summary>
        /// Raised by licenseChanged; each established child subscribes its onLicenseStateChanged
        /// here, and unpair or a failed establish unsubscribes it.
        /// </summary>
        public event sendBool onPlatformLicense;

        /// <summary>
        /// Raised by handleDebug only when the debug switch actually flips.
        /// </summary>
        public event sendBool onPlatformDebug;

        /// <summary>
        /// Raised by handleDisconnect; unpair also calls a child's onPlatformDisconnect directly
        /// after unsubscribing it.
        /// </summary>
        public event sendNothing onPlatformDisconnect;

        /// <summary>
        /// Owns background linking; the constructor gives it this class's console getter and
        /// exception handler.
        /// </summary>
        private readonly CPLLCSDKLinker linker;
        /// <summary>
        /// Always logToDebugger; onConsole exposes it only in development mode.
        /// </summary>
        private System.Action<string> consoleSink;
        /// <summary>
        /// Calls resendOnline for every paired child; disposed first in Dispose.
        /// </summary>
        private SOLNOTEC.Support.SOLNOTECTimer onlineTimer;

        /// <summary>
        /// Serializes saveResetList runs so two queued saves never write the list at the same time.
        /// </summary>
        private readonly object saveLock = new object();
        /// <summary>
        /// Held for a whole swap pass (applyNativeChange, touchRelays, checkReset), so only one
        /// pass rebuilds children at a time.
        /// </summary>
        private readonly object swapLock = new object();
        /// <summary>
        /// Held while the HVAC overview is created, so two HVAC devices paired at once do not both
        /// try to build it.
        /// </summary>
        private readonly object hvacLock = new object();
        /// <summary>
        /// Serializes publishing the ManagedDevices snapshot in onEnd.
        /// </summary>
        private readonly object notifyLock = new object();
        /// <summary>
        /// Guards PairedDevices, pairingDevices, unpairedDevices, hvacNames and hvacOverview.
        /// </summary>
        private readonly object pairedLock = new object();
        /// <summary>
        /// Guards PendingAdds, PendingRemoves, entitiesByController, uxByDevice, the late-reset
        /// list and counts, and resetTimer.
        /// </summary>
        private readonly object entityLock = new object();
        /// <summary>
        /// Guards holdTimer, holdSignal and holdReleased.
        /// </summary>
        private readonly object holdLock = new object();
        /// <summary>
        /// Guards the linking flag and keeps pairDevice and linkEnded from interleaving.
        /// </summary>
        private readonly object linkLock = new object();

        /// <summary>
        /// Controller id to staged entity, so unpair can cancel an add that has not been published
        /// yet instead of queuing a remove.
        /// </summary>
        private Dictionary<string, ConfigurableDriverEntity> entitiesByController = new Dictionary<string, ConfigurableDriverEntity>();
        /// <summary>
        /// Device ID to the category it was paired with; replaceAll reuses it and checkReset skips
        /// devices paired as Light.
        /// </summary>
        private Dictionary<string, SOLNOTEC.SDK.Definitions.DeviceUxCategory> uxByDevice = new Dictionary<string, SOLNOTEC.SDK.Definitions.DeviceUxCategory>();
        /// <summary>
        /// Device IDs being established right now; a second attempt for the same ID is treated as
        /// existing and dropped.
        /// </summary>
        private HashSet<string> pairingDevices = new HashSet<string>();
        /// <summary>
        /// Keys removed during a swap; discovery cannot re-pair them until the swap's finally block
        /// clears the key.
        /// </summary>
        private HashSet<string> unpairedDevices = new HashSet<string>();
        /// <summary>
        /// HVAC names kept here so that an overview created later can replay them.
        /// </summary>
        private Dictionary<string, string> hvacNames = new Dictionary<string, string>();
        /// <summary>
        /// Controller ids reported through trackLate; stored joined with the same separator the
        /// power relays use, under the reset key.
        /// </summary>
        private HashSet<string> lateControllerIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set once loadResetList has read the saved list; until then checkReset does nothing and
        /// track or untrack changes are not saved.
        /// </summary>
        private bool resetListLoaded;
        /// <summary>
        /// Rebuild attempts per controller id; at 3 the id is dropped from the late list instead.
        /// </summary>
        private Dictionary<string, int> resetCounts = new Dictionary<string, int>();
        /// <summary>
        /// Restarted by every onEnd that added entities, so checkReset runs once after adds stop
        /// arriving.
        /// </summary>
        private SOLNOTEC.Support.SOLNOTECTimer resetTimer;
        /// <summary>
        /// Set when creating the overview left it null, so later HVAC devices do not retry.
        /// </summary>
        private bool attemptedHvacOverview;

        /// <summary>
        /// Channel id last passed to Transport; sendSerial refuses to send while it is empty.
        /// </summary>
        private string serialKey = string.Empty;

        /// <summary>
        /// False until the matching configure method first runs; that first run only records a
        /// baseline and never schedules a swap.
        /// </summary>
        private bool appliedNativeShades;
        private bool appliedNativeFans;
        private bool appliedNativeSensors;
        private bool appliedNativePower;
        private bool appliedNativeSecurity;

        /// <summary>
        /// The mode that paired children were last built for; applyNativeChange compares it with
        /// the current use flag.
        /// </summary>
        private bool oldNativeShades;
        private bool oldNativeFans;
        private bool oldNativeSensors;
        private bool oldNativePower;
        private bool oldNativeSecurity;

        /// <summary>
        /// 1 while a swap work item is queued; Interlocked.Exchange lets repeated changes queue
        /// only one item.
        /// </summary>
        private int scheduledShades;
        private int scheduledFans;
        private int scheduledPower;
        private int scheduledSensors;
        private int scheduledSecurity;

        /// <summary>
        /// Makes loadPowerRelays read the saved list only once.
        /// </summary>
        private bool relaysLoaded;
        /// <summary>
        /// Relay ID to a factory that rebuilds its plain form when the relay stops being treated as
        /// power.
        /// </summary>
        private Dictionary<string, System.Func<bool, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>> relayMakers = new Dictionary<string, System.Func<bool, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>>();
        /// <summary>
        /// Debounce timer for touchRelays, restarted on each power-relay change.
        /// </summary>
        private SOLNOTEC.Support.SOLNOTECTimer relayTouchTimer;

        /// <summary>
        /// Stays true until an apply other than ConnectionOpened or the skipped step arrives.
        /// </summary>
        private bool beforeFirstApply = true;
        /// <summary>
        /// True only for an ApplyDefaults that comes before any other apply; clearRetriedInvalids
        /// works only then.
        /// </summary>
        private bool firstApply;
        private volatile bool disposing;
        /// <summary>
        /// Replaced on every apply; filled by noAnswer and checked by isRetriedInvalid.
        /// </summary>
        private HashSet<string> noAnswers = new HashSet<string>();

        private SOLNOTEC.Support.SOLNOTECTimer holdTimer;
        /// <summary>
        /// Increases on every schedule or forced release; a timer releases only if its captured
        /// value is still current.
        /// </summary>
        private int holdSignal;
        /// <summary>
        /// Set permanently by releaseIntegratorNow; once set, no further hold or release timer is
        /// created.
        /// </summary>
        private bool holdReleased;

        /// <summary>
        /// While true, pairDevice leaves onEnd to linkEnded so a batch of pairings is published
        /// together.
        /// </summary>
        private bool linking;
        /// <summary>
        /// Managed thread ids recorded by runLink, with 0 meaning none; refusedLink compares the
        /// current thread with them.
        /// </summary>
        private volatile int linkThread;
        private volatile int applyThread;
        private volatile bool linkRefused;

        public CPLLCSDKPlatform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, string module, string licenseID) : base(ap.mt(972348042))
        {
            // Registers this instance as SOLNOTECPolling.ambient; ApplyConfigurationItems sets it
            // again and Dispose calls SOLNOTECPolling.release.
            SOLNOTEC.Support.SOLNOTECPolling.ambient = this;
            linker = new CPLLCSDKLinker(this, ap.mt(972348062), module);
            linker.console = getConsole;
            linker.onException = onException;
            ControllerArgs = args;
            Resources = resources;
            this.Device = device;
            ModuleName = module;
            ModuleLicense = licenseID;
            // The debug switch must exist before anything else, because consoleSink, Logger and
            // the development flag all read it.
            Debugger = new SOLNOTEC.License.SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());
            consoleSink = logToDebugger;
            // Must be set before the next line, because onConsole returns null unless development
            // mode is on.
            SOLNOTECDevelopmentMode = Debugger.isOn;
            onConsole?.Invoke(string.Format(ap.mt(972348137), SOLNOTECDevelopmentMode));
            establishLicense();
            establishDebugging();
            // These args are kept and later handed to the CPLLCIO created in beginPlatform.
            ConfigurationControllerArgs = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationControllerArgs.FromResources(ControllerArgs, Resources, base.ControllerId);
            Directory = args.DriverDataDirectoryPath;
            onlineTimer = new SOLNOTEC.Support.SOLNOTECTimer(resendOnline, 60d, true, false);
        }

        /// <summary>
        /// Created with the value 7200; establishLicense sets its ID and change callback, and each
        /// apply passes it the key through applyKey.
        /// </summary>
        internal SOLNOTEC.License.LicenseKey PlatformKey
        {
            get;
            set;
        } = new SOLNOTEC.License.LicenseKey(System.Reflection.Assembly.GetExecutingAssembly(), 7200);

        internal SOLNOTEC.License.SOLNOTECDebugSwitch Debugger
        {
            get;
            set;
        }

        internal SOLNOTEC.Support.SOLNOTECLogger Logger
        {
            get { return Debugger.Logger; }
        }

        internal bool SOLNOTECDevelopmentMode
        {
            get;
            set;
        }

        /// <summary>
        /// Children staged for publishing; onEnd drains this list and PendingRemoves together under
        /// entityLock.
        /// </summary>
        internal List<ConfigurableDriverEntity> PendingAdds
        {
            get;
            set;
        } = new List<ConfigurableDriverEntity>();

        internal List<string> PendingRemoves
        {
            get;
            set;
        } = new List<string>();

        /// <summary>
        /// Live children keyed by device ID; always read or written under pairedLock, and iterated
        /// only through copies.
        /// </summary>
        internal Dictionary<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> PairedDevices
        {
            get;
            set;
        } = new Dictionary<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>();

        public Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController ConfigurationController
        {
            get;
            set;
        }

        internal string ModuleName
        {
            get;
            set;
        }

        internal string ModuleLicense
        {
            get;
            set;
        }

        internal string LicenseKeyString
        {
            get;
            set;
        }

        /// <summary>
        /// Configuration items by key; whether a key is present decides which optional feature the
        /// apply path runs.
        /// </summary>
        internal Dictionary<string, ICPLLCAttribute> SOLNOTECApplyable
        {
            get;
            set;
        } = new Dictionary<string, ICPLLCAttribute>();

        internal Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs ControllerArgs
        {
            get;
            set;
        }

        internal Crestron.DeviceDrivers.SDK.DriverImplementationResources Resources
        {
            get;
            set;
        }

        internal Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationControllerArgs ConfigurationControllerArgs
        {
            get;
            set;
        }

        internal CPLLCIO Integrator
        {
            get;
            set;
        }

        /// <summary>
        /// Item id to error text; rebuilt on each apply and returned as errors by
        /// handleApplyConfigurationItemsReturn.
        /// </summary>
        internal Dictionary<string, string> HandledInvalids
        {
            get;
            set;
        } = new Dictionary<string, string>();

        public SOLNOTEC.BaseClass.SOLNOTECBaseDevice Device
        {
            get;
            set;
        }

        public string Directory
        {
            get;
            set;
        }

        public Crestron.DeviceDrivers.SDK.EntityModel.DriverEntityTransportTxChannel Transport
        {
            get;
            private set;
        }

        /// <summary>
        /// Empty until an apply reads it, and read only when its item is registered.
        /// </summary>
        public string tempScale
        {
            get;
            private set;
        } = string.Empty;

        /// <summary>
        /// Shades need Home version 4.13 or later; power and security need 4.14; fans and sensors
        /// have no version check.
        /// </summary>
        public bool useNativeShades
        {
            get;
            private set;
        } = false;

        public bool useNativeFans
        {
            get;
            private set;
        } = false;

        public bool useNativeSensors
        {
            get;
            private set;
        } = false;

        public bool useNativePower
        {
            get;
            private set;
        } = false;

        public bool useNativeSecurity
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Set by subclasses; when true, the first HVAC device paired causes the overview entity to
        /// be created.
        /// </summary>
        protected bool useHVACOverview
        {
            get;
            set;
        } = false;

        protected string hvacOverviewName
        {
            get;
            set;
        } = ap.mt(972348092);

        /// <summary>
        /// Also used as its own lock for relay membership and for relayTouchTimer.
        /// </summary>
        private HashSet<string> PowerRelays
        {
            get;
            set;
        } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Power-relay conversion is enabled only when that saved item has been registered.
        /// </summary>
        internal bool useRelaysAsPower()
        {
            return SOLNOTECApplyable.ContainsKey(ap.mt(972422243));
        }

        protected CPLLCSDKPairedHVACOverview hvacOverview
        {
            get;
            private set;
        }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "platform:managedDevices")]
        public System.Collections.Generic.IDictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice> ManagedDevices
        {
            get;
            set;
        } = new Dictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice>();

        private void resendOnline()
        {
            // Takes a copy of the children under the lock and calls them outside it; children that
            // are not CPLLCSDKExtensionBase are skipped.
            try
            {
                System.Collections.Generic.List<SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> copies;

                lock (pairedLock)
                {
                    copies = PairedDevices.Values.ToList();
                }

                foreach (SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension extension in copies)
                {
                    (extension as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionBase)?.resendOnline();
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972347942), e);
            }
        }

        /// <summary>
        /// Sets every callback before Start, so the first change notification already reaches
        /// debugChanged.
        /// </summary>
        protected void establishDebugging()
        {
            onConsole?.Invoke(ap.mt(972347906));
            Debugger.onException = onException;
            Debugger.onConsole = SOLNOTECDevelopmentMode ? toConsole : null;
            Debugger.onChanged = debugChanged;
            Debugger.alsoOn = initLoggerDebug;
            Debugger.Start();
        }

        protected virtual void handleDebug()
        {
            // Returns early when the state did not change, so onPlatformDebug fires only on a real
            // flip.
            bool now = Debugger.isOn;
            if (now == SOLNOTECDevelopmentMode)
            {
                return;
            }
            SOLNOTECDevelopmentMode = now;
            Debugger.onConsole = now ? toConsole : null;
            onConsole?.Invoke(string.Format(ap.mt(972348008), now));
            // Integrator is null until beginPlatform has run, so only its console is guarded here.
            if (Integrator != null)
            {
                Integrator.onConsole = now ? toConsole : null;
            }
            onPlatformDebug?.Invoke(now);
        }

        protected virtual void handleDisconnect()
        {
            onConsole?.Invoke(ap.mt(972347987));
            onPlatformDisconnect?.Invoke();
        }

        /// <summary>
        /// Detaches serial input and stops the timers first, then forces the saved-write hold open,
        /// then sets disposing, and only then disposes children from a copy.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(ap.mt(972348347));
            if (Transport != null)
            {
                Transport.DataReceived -= serialReceived;
            }

            onlineTimer?.Dispose();
            releaseIntegratorNow();

            lock (PowerRelays)
            {
                relayTouchTimer?.Dispose();
            }

            lock (entityLock)
            {
                resetTimer?.Dispose();
                resetTimer = null;
            }

            PlatformKey?.Dispose();
            Debugger?.Dispose();

            // Set before the children are disposed, so pairing, swap and save paths already
            // running stop or dispose what they build.
            disposing = true;
            Integrator?.stopSavedLater();
            linker.Dispose();
            List<SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> extensions;

            lock (pairedLock)
            {
                extensions = PairedDevices.Values.ToList();
            }

            foreach (SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension extension in extensions)
            {
                disposeExtension(extension);
            }

            SOLNOTEC.Support.SOLNOTECPolling.release(this);
            base.Dispose();
        }

        protected string linkedKey
        {
            get
            {
                return linker.linkedKey;
            }
        }

        protected void linkAgain(System.Action link)
        {
            linker.linkAgain(link);
        }

        protected void linkDone()
        {
            linker.linkDone();
        }

        protected void linkInBackground(string key, System.Action link)
        {
            linker.linkInBackground(key, link);
        }

        /// <summary>
        /// Subscribes licenseChanged after setting the ID; the console line above reports the state
        /// before setID.
        /// </summary>
        protected void establishLicense()
        {
            onConsole?.Invoke(string.Format(ap.mt(972348314), PlatformKey.isLicensed));
            PlatformKey.setID(ModuleLicense);
            PlatformKey.onLicensed = licenseChanged;
        }

        /// <summary>
        /// Main configuration entry for the host. Only ApplyDefaults and UpdateValue reach the
        /// feature loaders; ConnectionOpened and the one skipped step return early. Integrator must
        /// already exist from beginPlatform. This base version always returns null, so it never
        /// reports errors itself.
        /// </summary>
        protected virtual Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(ap.mt(972348366), stepId, action));

            SOLNOTEC.Support.SOLNOTECPolling.ambient = this;
            // Errors and no-answer marks apply to one pass only, so both are rebuilt before
            // anything can record into them.
            HandledInvalids = new System.Collections.Generic.Dictionary<string, string>();
            noAnswers = new System.Collections.Generic.HashSet<string>();
            // For example, an ApplyDefaults arriving while beforeFirstApply is still true gives
            // firstApply true; any later apply gives false.
            firstApply = beforeFirstApply && (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ApplyDefaults);

            if (!((action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ConnectionOpened) || (stepId == ap.mt(972419655))))
            {
                beforeFirstApply = false;
            }

            if (stepId == ap.mt(972419655))
            {
                return null;
            }
            // A reopened connection only resends live values; configuration is not read again.
            if (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ConnectionOpened)
            {
                Integrator?.resendLive();
                return null;
            }
            // Holds saved writes before Update, releasing them 300 later as a fallback;
            // handleApplyConfigurationItemsReturn normally shortens that to 5.
            holdIntegrator();
            Integrator.Update(values);
            if (SOLNOTECApplyable.ContainsKey(ap.mt(972391391)))
            {
                tempScale = Integrator.getString(ap.mt(972391391));
            }

            // Both loaders read their saved lists only on the first apply that reaches them.
            if (useRelaysAsPower())
            {
                loadPowerRelays();
            }

            if (usesPairedReset())
            {
                loadResetList();
            }

            // Each native-mode flag is read only when its item is registered, so an unregistered
            // feature keeps its default false.
            if (SOLNOTECApplyable.ContainsKey(ap.mt(972422217)))
            {
                configureNativeShades();
            }

            if (SOLNOTECApplyable.ContainsKey(ap.mt(972422679)))
            {
                configureNativeFans();
            }

            if (SOLNOTECApplyable.ContainsKey(ap.mt(972421343)))
            {
                configureNativeSensors();
            }

            if (SOLNOTECApplyable.ContainsKey(ap.mt(972421968)))
            {
                configureNativePower();
            }

            if (SOLNOTECApplyable.ContainsKey(ap.mt(972420378)))
            {
                configureNativeSecurity();
            }

            // applyKey is always called; apply is false when no license item exists, and the
            // stored key string changes only when the item changed.
            bool apply = SOLNOTECApplyable.ContainsKey(ap.mt(972395341));
            bool changed = apply && SOLNOTECApplyable[ap.mt(972395341)].Changed;
            if (changed)
            {
                LicenseKeyString = Integrator.getString(ap.mt(972395341));
            }

            PlatformKey.applyKey(apply, changed, LicenseKeyString);
            return null;
        }

        /// <summary>
        /// True means skip: the platform is disposing, or the ID is already paired, being paired,
        /// or held by a swap.
        /// </summary>
        protected bool filterPairedDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ap.mt(972348165) + device.ID);

            lock (pairedLock)
            {
                return disposing || PairedDevices.ContainsKey(device.ID) || pairingDevices.Contains(device.ID) || unpairedDevices.Contains(device.ID);
            }
        }

        protected SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension pairedDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ap.mt(972348264) + device?.ID);

            if (device == null)
            {
                return null;
            }

            SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired;

            lock (pairedLock)
            {
                PairedDevices.TryGetValue(device.ID, out paired);
            }

            return paired;
        }

        /// <summary>
        /// Only appliance children receive alerts; other children, or none, make this a no-op, and
        /// exceptions are logged.
        /// </summary>
        protected void alert(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, string name)
        {
            onConsole?.Invoke(ap.mt(972348245) + device?.ID + ap.mt(972406201) + name);

            try
            {
                (pairedDevice(device) as SOLNOTEC.SDK.Platform.CPLLCSDKPairedAppliance)?.alert(name);
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972346551), e);
            }
        }

        /// <summary>
        /// Hook for subclasses, called through notifyPairedAgain, which logs any exception it
        /// throws.
        /// </summary>
        protected virtual void onPairedAgain(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension old, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension fresh, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ap.mt(972346504) + device?.ID);
        }

        /// <summary>
        /// Passes ignoreUnpaired false so discovery cannot re-pair a device while a swap holds it.
        /// </summary>
        protected void establishPairedDevice(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, SOLNOTEC.SDK.Definitions.DeviceUxCategory ux)
        {
            onConsole?.Invoke(string.Format(ap.mt(972346610), device.ID, ux));
            establishPairedDevice(paired, device, ux, false);
        }

        /// <summary>
        /// Takes ownership of paired: on a duplicate it is disposed unless it is the stored
        /// instance. On any exception everything staged is undone, paired is disposed and the
        /// exception is rethrown. Swaps pass ignoreUnpaired true because their key is still in
        /// unpairedDevices.
        /// </summary>
        private void establishPairedDevice(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, SOLNOTEC.SDK.Definitions.DeviceUxCategory ux, bool ignoreUnpaired)
        {
            onConsole?.Invoke(string.Format(ap.mt(972346415), device.ID, ux, ignoreUnpaired));

            bool existing;
            SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension ext;

            lock (pairedLock)
            {
                // The check and the reservation in pairingDevices happen under one lock, so two
                // concurrent calls for the same ID cannot both proceed.
                existing = PairedDevices.TryGetValue(device.ID, out ext) || disposing || pairingDevices.Contains(device.ID) || (!ignoreUnpaired && unpairedDevices.Contains(device.ID));
                if (!existing)
                {
                    pairingDevices.Add(device.ID);
                }
            }

            if (existing)
            {
                onConsole?.Invoke(ap.mt(972346384) + device.ID + ap.mt(972398176) + device.Name + ap.mt(972346494));

                if (!ReferenceEquals(ext, paired))
                {
                    disposeExtension(paired);
                }

                return;
            }

            bool subscribed = false;
            ConfigurableDriverEntity driver = null;
            string controllerKey = null;
            try
            {
                SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay = device as SOLNOTEC.BaseClass.SOLNOTECRelayDevice;
                // A plain relay saved as power is paired as a light instead; its plain factory is
                // kept so touchRelays can turn it back later.
                if (isPlainRelay(paired) && (relay != null) && isPowerRelay(relay))
                {
                    SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension plain = paired;
                    rememberRelayMaker(relay, plain);
                    SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(relay);
                    paired = makeRelayLight(light);
                    ux = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Light;
                    disposeExtension(plain);
                }
                SOLNOTEC.BaseClass.CPLLCHVACDevice solnotecHVAC = device as SOLNOTEC.BaseClass.CPLLCHVACDevice;
                if ((solnotecHVAC != null) && useHVACOverview)
                {
                    lock (hvacLock)
                    {
                        // Creating the overview calls this method again for the overview's own
                        // device, which is not HVAC, so the recursion ends there.
                        if ((hvacOverview == null) && !attemptedHvacOverview)
                        {
                            try
                            {
                                establishHVACOverview();
                            }
                            catch (System.Exception e)
                            {
                                onException(ap.mt(972346783), e);
                            }

                            if (hvacOverview == null)
                            {
                                attemptedHvacOverview = true;
                            }
                        }
                    }
                }
                // subscribed marks that these subscriptions exist, so the catch knows it must remove
                // them.
                onPlatformLicense += paired.onLicenseStateChanged;
                onPlatformDebug += paired.onDebuggingStateChange;
                onPlatformDisconnect += paired.onPlatformDisconnect;
                subscribed = true;
                // A child that is not both a ReflectedAttributeDriverEntity and an IPlatformDevice
                // throws here, and the catch rolls back.
                ReflectedAttributeDriverEntity entity = (ReflectedAttributeDriverEntity)paired;
                SOLNOTEC.SDK.Platform.Interfaces.IPlatformDevice platform = (SOLNOTEC.SDK.Platform.Interfaces.IPlatformDevice)paired;
                driver = new ConfigurableDriverEntity(entity.ControllerId, entity, platform.ConfigurationController);
                controllerKey = entity.ControllerId;

                lock (entityLock)
                {
                    // Staged only; nothing reaches the host until onEnd runs.
                    PendingAdds.Add(driver);
                    entitiesByController[controllerKey] = driver;
                    uxByDevice[device.ID] = ux;
                    setManaged(controllerKey, new SOLNOTEC.SDK.Definitions.PlatformManagedDevice(ux, device.Name, device.Manufacturer, device.Model, device.SerialNumber));
                }

                paired.onExtensionConsole += extensionConsole;
                paired.onExtensionException += onException;

                CPLLCSDKPlatformExtension extension = paired as CPLLCSDKPlatformExtension;
                // Children that get their configuration (onPaired) are added to the late list
                // through trackLate when paired reset is in use.
                if ((extension != null) && usesPairedReset())
                {
                    extension.onPaired = trackLate;
                }

                // State is pushed before Link; an unlicensed platform also sends an explicit
                // false, since no license event will arrive for this child.
                paired.isTesting = SOLNOTECDevelopmentMode;
                paired.isLicensed = PlatformKey.isLicensed;
                paired.Link();
                if (!PlatformKey.isLicensed)
                {
                    paired.onLicenseStateChanged(false);
                }

                CPLLCSDKPairedHVACOverview overview = paired as CPLLCSDKPairedHVACOverview;
                List<SOLNOTEC.BaseClass.CPLLCHVACDevice> existingHvac = new List<SOLNOTEC.BaseClass.CPLLCHVACDevice>();
                Dictionary<string, string> existingNames = new Dictionary<string, string>();
                bool ceased;
                CPLLCSDKPairedHVACOverview currentOverview;
                string hvacName;

                lock (pairedLock)
                {
                    pairingDevices.Remove(device.ID);
                    ceased = disposing;

                    // If Dispose began while this device was being paired, the child is not
                    // stored; it is disposed just below.
                    if (!ceased)
                    {
                        PairedDevices[device.ID] = paired;
                    }

                    // When this child is the overview, the HVAC devices and names known so far are
                    // gathered under the lock and replayed to it after the lock is released.
                    if ((overview != null) && !ceased)
                    {
                        hvacOverview = overview;
                        foreach (SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension known in PairedDevices.Values)
                        {
                            SOLNOTEC.BaseClass.CPLLCHVACDevice hvac = (known as CPLLCSDKPlatformExtension)?.Device as SOLNOTEC.BaseClass.CPLLCHVACDevice;
                            if (hvac != null)
                            {
                                existingHvac.Add(hvac);
                            }
                        }

                        foreach (System.Collections.Generic.KeyValuePair<string, string> pair in hvacNames)
                        {
                            existingNames[pair.Key] = pair.Value;
                        }
                    }

                    currentOverview = hvacOverview;
                    hvacNames.TryGetValue(device.ID, out hvacName);
                }

                if (ceased)
                {
                    disposeExtension(paired);
                    return;
                }

                // existingHvac is filled only when overview is non-null, so the overview is never
                // null inside this loop.
                foreach (SOLNOTEC.BaseClass.CPLLCHVACDevice hvac in existingHvac)
                {
                    overview.addDevice(hvac);
                    string name;
                    if (existingNames.TryGetValue(hvac.ID, out name))
                    {
                        overview.setName(hvac, name);
                    }
                }

                // Uses currentOverview, which may still be null, for example when useHVACOverview
                // is off or creating it failed. A name set before this device was paired goes
                // with it, also when this device's pairing created the overview.
                if (solnotecHVAC != null)
                {
                    currentOverview?.addDevice(solnotecHVAC);
                    if (hvacName != null)
                    {
                        currentOverview?.setName(solnotecHVAC, hvacName);
                    }
                }
            }
            catch (System.Exception)
            {
                lock (pairedLock)
                {
                    pairingDevices.Remove(device.ID);

                    SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension seen;
                    if (PairedDevices.TryGetValue(device.ID, out seen) && ReferenceEquals(seen, paired))
                    {
                        PairedDevices.Remove(device.ID);
                    }
                }

                if (subscribed)
                {
                    onPlatformLicense -= paired.onLicenseStateChanged;
                    onPlatformDebug -= paired.onDebuggingStateChange;
                    onPlatformDisconnect -= paired.onPlatformDisconnect;
                }

                if (controllerKey != null)
                {
                    lock (entityLock)
                    {
                        // A staged add that was never published is simply dropped; if it was
                        // already published, a remove is queued instead.
                        if (!PendingAdds.Remove(driver))
                        {
                            PendingRemoves.Add(controllerKey);
                        }

                        entitiesByController.Remove(controllerKey);
                        setManaged(controllerKey, null);
                    }
                }

                disposeExtension(paired);
                throw;
            }
        }

        /// <summary>
        /// Copy-on-write: builds a new dictionary and swaps the reference, with null meaning remove
        /// the key.
        /// </summary>
        private void setManaged(string key, SOLNOTEC.SDK.Definitions.PlatformManagedDevice managed)
        {
            onConsole?.Invoke(string.Format(ap.mt(972346816), key, managed != null));
            System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice> managedCopy = new System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice>(ManagedDevices);
            if (managed == null)
            {
                managedCopy.Remove(key);
            }
            else
            {
                managedCopy[key] = managed;
            }
            ManagedDevices = managedCopy;
        }

        /// <summary>
        /// Accepts null; a child that throws while being disposed is logged and does not stop the
        /// caller.
        /// </summary>
        private void disposeExtension(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired)
        {
            onConsole?.Invoke(string.Format(ap.mt(972346666), paired));
            try
            {
                paired?.Dispose();
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972346633), e);
            }
        }

        /// <summary>
        /// For example, a first apply with the item on and version 4.13 or later gives ready true
        /// and records old as true, with no swap. A later apply with the item off gives changed
        /// true, flips scheduledShades from 0 to 1 and queues one worker. Another change before
        /// that worker runs sees 1 and queues nothing.
        /// </summary>
        private void configureNativeShades()
        {
            bool apply = Integrator.getBool(ap.mt(972422217));
            bool ready = apply && SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(4, 13, false);
            bool changed = appliedNativeShades && (ready != useNativeShades);
            onConsole?.Invoke(string.Format(ap.mt(972346728), apply, ready, changed));

            // The first run records the baseline that children are built for, so nothing is
            // swapped at startup.
            if (!appliedNativeShades)
            {
                oldNativeShades = ready;
            }

            useNativeShades = ready;
            appliedNativeShades = true;

            if (changed && (Interlocked.Exchange(ref scheduledShades, 1) == 0))
            {
                ThreadPool.QueueUserWorkItem(applyShadesChange);
            }
        }

        /// <summary>
        /// Same flow as shades without a version check, so apply and ready are the same value.
        /// </summary>
        private void configureNativeFans()
        {
            bool apply = Integrator.getBool(ap.mt(972422679));
            bool changed = appliedNativeFans && (apply != useNativeFans);
            onConsole?.Invoke(string.Format(ap.mt(972347057), apply, changed));

            if (!appliedNativeFans)
            {
                oldNativeFans = apply;
            }

            useNativeFans = apply;
            appliedNativeFans = true;
            if (changed && (Interlocked.Exchange(ref scheduledFans, 1) == 0))
            {
                ThreadPool.QueueUserWorkItem(applyFansChange);
            }
        }

        private void configureNativeSensors()
        {
            bool apply = Integrator.getBool(ap.mt(972421343));
            bool changed = appliedNativeSensors && (apply != useNativeSensors);
            onConsole?.Invoke(string.Format(ap.mt(972347122), apply, changed));

            if (!appliedNativeSensors)
            {
                oldNativeSensors = apply;
            }

            useNativeSensors = apply;
            appliedNativeSensors = true;
            if (changed && (Interlocked.Exchange(ref scheduledSensors, 1) == 0))
            {
                ThreadPool.QueueUserWorkItem(applySensorsChange);
            }
        }

        /// <summary>
        /// Same flow as shades, gated on version 4.14.
        /// </summary>
        private void configureNativePower()
        {
            bool apply = Integrator.getBool(ap.mt(972421968));
            bool ready = apply && SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(4, 14, false);
            bool changed = appliedNativePower && (ready != useNativePower);
            onConsole?.Invoke(string.Format(ap.mt(972346930), apply, ready, changed));

            if (!appliedNativePower)
            {
                oldNativePower = ready;
            }

            useNativePower = ready;
            appliedNativePower = true;
            if (changed && (Interlocked.Exchange(ref scheduledPower, 1) == 0))
            {
                ThreadPool.QueueUserWorkItem(applyPowerChange);
            }
        }

        /// <summary>
        /// Same flow as power, also gated on version 4.14.
        /// </summary>
        private void configureNativeSecurity()
        {
            onConsole?.Invoke(ap.mt(972347002));
            bool apply = Integrator.getBool(ap.mt(972420378));
            bool ready = apply && SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(4, 14, false);
            bool changed = appliedNativeSecurity && (ready != useNativeSecurity);
            onConsole?.Invoke(string.Format(ap.mt(972347296), apply, ready, changed));

            if (!appliedNativeSecurity)
            {
                oldNativeSecurity = ready;
            }

            useNativeSecurity = ready;
            appliedNativeSecurity = true;
            if (changed && (Interlocked.Exchange(ref scheduledSecurity, 1) == 0))
            {
                ThreadPool.QueueUserWorkItem(applySecurityChange);
            }
        }

        /// <summary>
        /// Worker for a mode change. Choice 0 is shades, 1 fans, 3 sensors, 4 security, and any
        /// other value, as applyPowerChange's 2, is power. The whole pass runs under swapLock.
        /// </summary>
        private void applyNativeChange(int choice)
        {
            onConsole?.Invoke(string.Format(ap.mt(972347383), choice));

            try
            {
                lock (swapLock)
                {
                    // The scheduled flag is cleared before the state is read, so a change that
                    // arrives during this pass queues a fresh worker.
                    if (choice == 0)
                    {
                        Interlocked.Exchange(ref scheduledShades, 0);
                    }
                    else if (choice == 1)
                    {
                        Interlocked.Exchange(ref scheduledFans, 0);
                    }
                    else if (choice == 3)
                    {
                        Interlocked.Exchange(ref scheduledSensors, 0);
                    }
                    else if (choice == 4)
                    {
                        Interlocked.Exchange(ref scheduledSecurity, 0);
                    }
                    else
                    {
                        Interlocked.Exchange(ref scheduledPower, 0);
                    }

                    if (disposing)
                    {
                        return;
                    }

                    bool ready = (choice == 4) ? useNativeSecurity : ((choice == 3) ? useNativeSensors : ((choice == 1) ? useNativeFans : ((choice == 0) ? useNativeShades : useNativePower)));
                    bool old = (choice == 4) ? oldNativeSecurity : ((choice == 3) ? oldNativeSensors : ((choice == 1) ? oldNativeFans : ((choice == 0) ? oldNativeShades : oldNativePower)));
                    // Equal when the setting was toggled and toggled back before this ran, so
                    // nothing is rebuilt.
                    if (ready == old)
                    {
                        return;
                    }

                    // old is updated before any child is swapped; a swap that fails is not retried
                    // by this path.
                    if (choice == 0)
                    {
                        oldNativeShades = ready;
                    }
                    else if (choice == 1)
                    {
                        oldNativeFans = ready;
                    }
                    else if (choice == 3)
                    {
                        oldNativeSensors = ready;
                    }
                    else if (choice == 4)
                    {
                        oldNativeSecurity = ready;
                    }
                    else
                    {
                        oldNativePower = ready;
                    }

                    System.Collections.Generic.List<Replacement> swaps = new System.Collections.Generic.List<Replacement>();
                    System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>> extensions;

                    lock (pairedLock)
                    {
                        extensions = PairedDevices.ToList();
                    }

                    foreach (System.Collections.Generic.KeyValuePair<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> pair in extensions)
                    {
                        CPLLCSDKPlatformExtension replace = pair.Value as CPLLCSDKPlatformExtension;
                        if ((replace != null) && (replace.Device != null))
                        {
                            // Shades also cover cover children; power covers relay-list children
                            // and model children whose category is PowerController.
                            bool swap = (choice == 4) ? (replace is CPLLCSDKPairedSecurity) : ((choice == 3) ? (replace is CPLLCSDKPairedSensor) : ((choice == 1) ? (replace is CPLLCSDKPairedFan) : ((choice == 0) ? ((replace is CPLLCSDKPairedShade) || (replace is CPLLCSDKPairedCover)) : ((replace is CPLLCSDKPairedListRelays) || ((replace is CPLLCSDKPairedModel) && (replace.UxCategory == SOLNOTEC.SDK.Definitions.DeviceUxCategory.PowerController))))));
                            if (swap)
                            {
                                SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension next = pairAgain(replace, replace.Device);
                                onConsole?.Invoke(ap.mt(972347354) + replace.ControllerId + ap.mt(972406201) + ((next != null) ? ap.mt(972347236) : ap.mt(972347193)));

                                if (next != null)
                                {
                                    swaps.Add(new Replacement() { key = pair.Key, paired = replace, fresh = next });
                                    // A rebuilt child starts fresh, so its controller id leaves
                                    // the late-reset list.
                                    untrackLate(replace.ControllerId);
                                }
                            }
                        }
                    }

                    replaceAll(swaps);
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972347251), e);
            }
        }

        /// <summary>
        /// Outlets are always plain; switches are plain only when their own isPlain says so.
        /// </summary>
        private static bool isPlainRelay(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired)
        {
            return (paired is SOLNOTEC.SDK.Platform.CPLLCSDKPairedOutlet) || ((paired as CPLLCSDKPairedSwitch)?.isPlain ?? false);
        }

        private void rememberRelayMaker(SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired)
        {
            onConsole?.Invoke(string.Format(ap.mt(972347217), relay.ID, paired));

            // Prefers the child's own remake factory and falls back to a new outlet built for the
            // relay.
            System.Func<bool, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> maker = (paired as CPLLCSDKPlatformExtension)?.remake ?? ((development) => new CPLLCSDKPairedOutlet(this, relay, development));
            lock (relayMakers)
            {
                relayMakers[relay.ID] = maker;
            }
        }

        private CPLLCSDKPairedLight makeRelayLight(SOLNOTECRelayAsLight light)
        {
            onConsole?.Invoke(ap.mt(972345472) + light.ID);
            // The same refresh, updateFromRelay, is given both to the constructor and to
            // onApplied.
            return new CPLLCSDKPairedLight(this, light, SOLNOTECDevelopmentMode, (t) => t.updateFromRelay())
            {
                onApplied = (t) => t.updateFromRelay(),
            };
        }

        /// <summary>
        /// Reads the saved list once, split on the separator setRelayAsPower joins it with, trimming
        /// entries and skipping empty ones. When at least one ID is found, touchRelays is queued so
        /// relays that are already paired are converted.
        /// </summary>
        private void loadPowerRelays()
        {
            onConsole?.Invoke(ap.mt(972345580));
            bool load = false;
            lock (PowerRelays)
            {
                if (relaysLoaded)
                {
                    return;
                }
                relaysLoaded = true;
                foreach (string item in (Integrator.getSaved<string>(ap.mt(972422243), string.Empty) ?? string.Empty).Split(new string[] { ap.mt(972418552) }, StringSplitOptions.None))
                {
                    if (item.Trim().Length > 0)
                    {
                        PowerRelays.Add(item.Trim());
                    }
                }
                load = PowerRelays.Count > 0;
            }

            if (load)
            {
                ThreadPool.QueueUserWorkItem(touchRelaysCallback);
            }
        }

        private bool isPowerRelay(SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay)
        {
            lock (PowerRelays)
            {
                return PowerRelays.Contains(relay.ID ?? string.Empty);
            }
        }

        /// <summary>
        /// Ignored for null or empty IDs or when the feature is off. Returns early when membership
        /// did not change. Otherwise it saves the sorted list and restarts the 5000 timer, so
        /// several changes in a row cause one touchRelays run.
        /// </summary>
        internal void setRelayAsPower(SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay, bool asPower)
        {
            onConsole?.Invoke(string.Format(ap.mt(972345544), relay?.ID, asPower));
            if ((relay == null) || string.IsNullOrEmpty(relay.ID) || !useRelaysAsPower())
            {
                return;
            }
            try
            {
                lock (PowerRelays)
                {
                    if (!(asPower ? PowerRelays.Add(relay.ID) : PowerRelays.Remove(relay.ID)))
                    {
                        return;
                    }
                    Integrator.storeSaved<string>(ap.mt(972422243), string.Join(ap.mt(972418552), PowerRelays.OrderBy(id => id)), null);
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972345406), e);
            }
            // Reached even if saving threw, so the in-memory change is still applied to paired
            // children.
            lock (PowerRelays)
            {
                if (disposing)
                {
                    return;
                }
                relayTouchTimer?.Dispose();
                relayTouchTimer = new SOLNOTEC.Support.SOLNOTECTimer(touchRelays, 5000d, false, true);
            }
        }

        /// <summary>
        /// Under swapLock, a light whose relay is no longer power goes back to its plain form, and
        /// a plain relay that is now power becomes a light.
        /// </summary>
        private void touchRelays()
        {
            onConsole?.Invoke(ap.mt(972345372));
            try
            {
                lock (swapLock)
                {
                    SOLNOTECRelayAsLight light;
                    SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay;
                    SOLNOTEC.BaseClass.SOLNOTECBaseDevice device;
                    System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>> extensions;

                    lock (pairedLock)
                    {
                        extensions = PairedDevices.ToList();
                    }

                    foreach (System.Collections.Generic.KeyValuePair<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> extension in extensions)
                    {
                        device = (extension.Value as CPLLCSDKPlatformExtension)?.Device;
                        light = device as SOLNOTECRelayAsLight;
                        relay = (isPlainRelay(extension.Value) ? device as SOLNOTEC.BaseClass.SOLNOTECRelayDevice : null);

                        if ((light != null) && !isPowerRelay(light.Relay))
                        {
                            swapRelay(extension.Key, light.Relay, false);
                        }
                        else if ((relay != null) && isPowerRelay(relay))
                        {
                            swapRelay(extension.Key, relay, true);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972345372), e);
            }
        }

        /// <summary>
        /// Unpairs, publishes the removal through onEnd, waits 2000 ms, builds the other form, then
        /// publishes again. The finally block clears the unpaired mark even when building fails, so
        /// discovery can pair the device again.
        /// </summary>
        private void swapRelay(string key, SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay, bool toPairedLight)
        {
            onConsole?.Invoke(string.Format(ap.mt(972345465), key, relay.Name, toPairedLight));

            SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired;
            lock (pairedLock)
            {
                PairedDevices.TryGetValue(key, out paired);
            }

            // The child may have been removed by another path since touchRelays took its copy, and
            // a disposing platform builds nothing new.
            if ((paired == null) || disposing)
            {
                return;
            }
            if (toPairedLight)
            {
                rememberRelayMaker(relay, paired);
            }
            unpair(paired, key);
            onEnd();
            Thread.Sleep(2000);

            try
            {
                if (disposing)
                {
                    return;
                }

                SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension next;
                SOLNOTEC.BaseClass.SOLNOTECBaseDevice device;
                SOLNOTEC.SDK.Definitions.DeviceUxCategory ux;

                if (toPairedLight)
                {
                    SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(relay);
                    next = makeRelayLight(light);
                    device = light;
                    ux = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Light;
                }
                else
                {
                    System.Func<bool, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> maker;
                    lock (relayMakers)
                    {
                        // With no remembered factory, a new outlet is used below.
                        relayMakers.TryGetValue(key, out maker);
                    }

                    next = ((maker == null) ? new CPLLCSDKPairedOutlet(this, relay, SOLNOTECDevelopmentMode) : maker(SOLNOTECDevelopmentMode));
                    device = relay;
                    ux = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Outlet;
                }

                notifyPairedAgain(paired, next, device);
                disposeExtension(paired);
                // ignoreUnpaired is true because the key stays in unpairedDevices until the
                // finally block.
                establishPairedDevice(next, device, ux, true);
            }
            finally
            {
                lock (pairedLock)
                {
                    unpairedDevices.Remove(key);
                }

                disposeExtension(paired);
            }

            onEnd();
        }

        /// <summary>
        /// Builds a device with a fixed ID and the name from hvacOverviewName; the constructor's 20
        /// is passed as given.
        /// </summary>
        private void establishHVACOverview()
        {
            onConsole?.Invoke(ap.mt(972345768) + hvacOverviewName);
            SOLNOTEC.BaseClass.SOLNOTECBaseDevice device = new SOLNOTEC.BaseClass.SOLNOTECBaseDevice()
            {
                ID = ap.mt(972345754),
                Name = hvacOverviewName,
                Manufacturer = this.Device?.Manufacturer ?? string.Empty,
                Model = ap.mt(972345843),
            };
            establishPairedDevice(new CPLLCSDKPairedHVACOverview(this, device, 20, SOLNOTECDevelopmentMode), device, SOLNOTEC.SDK.Definitions.DeviceUxCategory.Hvac);
        }

        internal bool usesHVACOverview()
        {
            return useHVACOverview;
        }

        /// <summary>
        /// Names are stored even when no overview exists yet, so an overview created later receives
        /// them.
        /// </summary>
        internal void setHVACName(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, string name)
        {
            onConsole?.Invoke(ap.mt(972345794) + device?.ID + ap.mt(972399369) + name);
            CPLLCSDKPairedHVACOverview overview;

            lock (pairedLock)
            {
                if (device != null)
                {
                    hvacNames[device.ID] = name ?? string.Empty;
                }
                overview = hvacOverview;
            }

            overview?.setName(device, name);
        }

        /// <summary>
        /// Drains both staged lists under the lock before the disposing check, so a disposing
        /// platform discards them without publishing. Any add restarts the reset check.
        /// </summary>
        protected void onEnd()
        {
            onConsole?.Invoke(ap.mt(972345654));
            List<ConfigurableDriverEntity> add;
            List<string> remove;

            lock (entityLock)
            {
                add = PendingAdds.ToList();
                remove = PendingRemoves.ToList();
                PendingAdds.Clear();
                PendingRemoves.Clear();
            }

            if (disposing)
            {
                return;
            }

            UpdateSubControllers(add, remove);

            lock (notifyLock)
            {
                System.Collections.Generic.IDictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice> deviceCopy = ManagedDevices;
                NotifyPropertyChanged(ap.mt(972345611), CreateValueForEntries(deviceCopy));
            }

            if (add.Count > 0)
            {
                scheduleResetCheck();
            }
        }

        internal bool usesPairedReset()
        {
            return SOLNOTECApplyable.ContainsKey(ap.mt(972345709));
        }

        /// <summary>
        /// Each call replaces the timer, so the check runs only once adds have been quiet for the
        /// whole interval.
        /// </summary>
        private void scheduleResetCheck()
        {
            onConsole?.Invoke(ap.mt(972345666));

            if (!usesPairedReset())
            {
                return;
            }
            lock (entityLock)
            {
                resetTimer?.Dispose();
                resetTimer = disposing ? null : new SOLNOTEC.Support.SOLNOTECTimer(checkReset, 60d, false, false);
            }
        }

        /// <summary>
        /// Rebuilds children that have not applied yet, whose controller id is on the late list,
        /// that are registered, that are stored under their own device ID and that were not paired
        /// as Light. The count is kept per id: with counts 0, 1 and 2 it is rebuilt three times,
        /// and at 3 it is dropped from the list instead.
        /// </summary>
        private void checkReset()
        {
            onConsole?.Invoke(ap.mt(972346026));
            try
            {
                lock (swapLock)
                {
                    if (disposing)
                    {
                        return;
                    }

                    System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, CPLLCSDKPlatformExtension>> changed = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, CPLLCSDKPlatformExtension>>();
                    System.Collections.Generic.List<string> dropped = new System.Collections.Generic.List<string>();
                    System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>> extensions;

                    lock (pairedLock)
                    {
                        extensions = PairedDevices.ToList();
                    }

                    lock (entityLock)
                    {
                        // Nothing is rebuilt before the saved list has been loaded, so the first
                        // apply must come before the first check.
                        if (!resetListLoaded)
                        {
                            return;
                        }

                        foreach (System.Collections.Generic.KeyValuePair<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> pair in extensions)
                        {
                            CPLLCSDKPlatformExtension extension = pair.Value as CPLLCSDKPlatformExtension;
                            if ((extension != null) && !extension.hasApplied && (extension.Device != null) && (extension.Device.ID == pair.Key) && entitiesByController.ContainsKey(extension.ControllerId))
                            {
                                SOLNOTEC.SDK.Definitions.DeviceUxCategory ux;
                                if (!(uxByDevice.TryGetValue(pair.Key, out ux) && (ux == SOLNOTEC.SDK.Definitions.DeviceUxCategory.Light)))
                                {
                                    if (lateControllerIds.Contains(extension.ControllerId))
                                    {
                                        int count;
                                        resetCounts.TryGetValue(extension.ControllerId, out count);
                                        if (count >= 3)
                                        {
                                            dropped.Add(extension.ControllerId);
                                        }
                                        else
                                        {
                                            resetCounts[extension.ControllerId] = count + 1;
                                            changed.Add(new System.Collections.Generic.KeyValuePair<string, CPLLCSDKPlatformExtension>(pair.Key, extension));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    foreach (string id in dropped)
                    {
                        untrackLate(id);
                    }

                    System.Collections.Generic.List<Replacement> swapped = new System.Collections.Generic.List<Replacement>();
                    foreach (System.Collections.Generic.KeyValuePair<string, CPLLCSDKPlatformExtension> pair in changed)
                    {
                        SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension fresh = pairAgain(pair.Value, pair.Value.Device);
                        onConsole?.Invoke(ap.mt(972346006) + pair.Value.ControllerId + ap.mt(972346096) + ((fresh != null) ? ap.mt(972347236) : ap.mt(972347193)));
                        if (fresh != null)
                        {
                            swapped.Add(new Replacement() { key = pair.Key, paired = pair.Value, fresh = fresh });
                        }
                    }

                    replaceAll(swapped);
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972346026), e);
            }
        }

        /// <summary>
        /// Loads the saved late list once, with the same trimming and skipping as the power relays.
        /// </summary>
        private void loadResetList()
        {
            onConsole?.Invoke(ap.mt(972346061));
            bool load;
            lock (entityLock)
            {
                if (resetListLoaded)
                {
                    return;
                }

                resetListLoaded = true;
                int original = lateControllerIds.Count;
                foreach (string item in (Integrator.getSaved<string>(ap.mt(972345709), string.Empty) ?? string.Empty).Split(new string[] { ap.mt(972418552) }, StringSplitOptions.None))
                {
                    if (item.Trim().Length > 0)
                    {
                        lateControllerIds.Add(item.Trim());
                    }
                }

                load = original > 0;
            }

            if (load)
            {
                saveResetListLater();
            }
        }

        /// <summary>
        /// Saves only when the id is new and the list has already been loaded, so a save never
        /// overwrites entries that have not been read yet.
        /// </summary>
        private void trackLate(CPLLCSDKPlatformExtension extension)
        {
            onConsole?.Invoke(ap.mt(972345896) + extension.ControllerId);
            bool track;
            lock (entityLock)
            {
                track = lateControllerIds.Add(extension.ControllerId) && resetListLoaded;
            }

            if (track)
            {
                saveResetListLater();
            }
        }

        private void untrackLate(string controllerId)
        {
            onConsole?.Invoke(ap.mt(972345865) + controllerId);
            bool untrack;
            lock (entityLock)
            {
                untrack = lateControllerIds.Remove(controllerId) && resetListLoaded;
            }

            if (untrack)
            {
                saveResetListLater();
            }
        }

        /// <summary>
        /// Saving runs on the thread pool, so callers that hold locks do not write saved state
        /// themselves.
        /// </summary>
        private void saveResetListLater()
        {
            onConsole?.Invoke(ap.mt(972345960));
            ThreadPool.QueueUserWorkItem(saveResetList);
        }

        /// <summary>
        /// Builds a replacement of the same kind. Shades are rebuilt with the current native flag
        /// and the device's hasPosition; otherwise the child's remake is used; otherwise a public
        /// constructor taking (platform, device, bool) is found by reflection. Returns null when
        /// none matches or building throws.
        /// </summary>
        protected virtual SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension pairAgain(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension old, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ap.mt(972345943) + device?.ID);
            try
            {
                SOLNOTEC.BaseClass.SOLNOTECTriStateDevice shade = device as SOLNOTEC.BaseClass.SOLNOTECTriStateDevice;
                if ((old is CPLLCSDKPairedShade) && (shade != null))
                {
                    return new CPLLCSDKPairedShade(this, shade, SOLNOTECDevelopmentMode, useNativeShades, shade.hasPosition);
                }

                if ((old as CPLLCSDKPlatformExtension)?.remake != null)
                {
                    return (old as CPLLCSDKPlatformExtension).remake(SOLNOTECDevelopmentMode);
                }
                foreach (System.Reflection.ConstructorInfo constructor in old.GetType().GetConstructors())
                {
                    System.Reflection.ParameterInfo[] parameters = constructor.GetParameters();
                    if ((parameters.Length == 3) && parameters[0].ParameterType.IsAssignableFrom(this.GetType()) && parameters[1].ParameterType.IsInstanceOfType(device) && (parameters[2].ParameterType == typeof(bool)))
                    {
                        return (SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension)constructor.Invoke(new object[] { this, device, SOLNOTECDevelopmentMode });
                    }
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972346293), e);
            }

            return null;
        }

        /// <summary>
        /// Two phases: unpair every old child and publish once, wait 2000 ms, then establish each
        /// new child. A failure in one swap is logged and the rest continue; each finally clears
        /// the unpaired mark.
        /// </summary>
        private void replaceAll(System.Collections.Generic.List<Replacement> swaps)
        {
            onConsole?.Invoke(string.Format(ap.mt(972346258), swaps.Count));

            if (swaps.Count == 0)
            {
                return;
            }

            foreach (Replacement swap in swaps)
            {
                unpair(swap.paired, swap.key);
            }

            onEnd();
            Thread.Sleep(2000);
            foreach (Replacement swap in swaps)
            {
                try
                {
                    if (disposing)
                    {
                        disposeExtension(swap.fresh);
                        continue;
                    }

                    SOLNOTEC.SDK.Definitions.DeviceUxCategory ux;
                    lock (entityLock)
                    {
                        uxByDevice.TryGetValue(swap.key, out ux);
                    }
                    // A security or relay-list child can change its category when rebuilt, so its
                    // own category replaces the stored one.
                    if ((swap.fresh is CPLLCSDKPairedSecurity) || (swap.fresh is CPLLCSDKPairedListRelays))
                    {
                        ux = swap.fresh.UxCategory;
                    }
                    notifyPairedAgain(swap.paired, swap.fresh, swap.paired.Device);
                    disposeExtension(swap.paired);
                    establishPairedDevice(swap.fresh, swap.paired.Device, ux, true);
                }
                catch (System.Exception e)
                {
                    onException(ap.mt(972346367) + swap.paired.ControllerId, e);
                }
                finally
                {
                    lock (pairedLock)
                    {
                        unpairedDevices.Remove(swap.key);
                    }

                    disposeExtension(swap.paired);
                }
            }

            onEnd();
        }

        private void notifyPairedAgain(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension fresh, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(ap.mt(972346333) + device?.ID);
            try
            {
                onPairedAgain(paired, fresh, device);
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972346504) + device?.ID, e);
            }
        }

        /// <summary>
        /// The child must be a ReflectedAttributeDriverEntity. It is unsubscribed, told about the
        /// disconnect, its staged add is cancelled or a remove is queued, and its key is marked
        /// unpaired so discovery does not re-pair it during the swap.
        /// </summary>
        private void unpair(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired, string key)
        {
            string id = ((Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity)paired).ControllerId;
            onConsole?.Invoke(ap.mt(972346114) + id);
            onPlatformLicense -= paired.onLicenseStateChanged;
            onPlatformDebug -= paired.onDebuggingStateChange;
            onPlatformDisconnect -= paired.onPlatformDisconnect;
            paired.onPlatformDisconnect();

            lock (entityLock)
            {
                ConfigurableDriverEntity driver;
                if (!(entitiesByController.TryGetValue(id, out driver) && PendingAdds.Remove(driver)))
                {
                    PendingRemoves.Add(id);
                }
                entitiesByController.Remove(id);
                setManaged(id, null);
            }

            lock (pairedLock)
            {
                unpairedDevices.Add(key);
                PairedDevices.Remove(key);
            }
        }

        /// <summary>
        /// Forwards device changes only while licensed; HVAC devices also update the overview.
        /// </summary>
        protected void onUpdate(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            try
            {
                onConsole?.Invoke(string.Format(ap.mt(972346211), PlatformKey.isLicensed, device.ID));
                SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired;
                lock (pairedLock)
                {
                    PairedDevices.TryGetValue(device.ID, out paired);
                }
                if (PlatformKey.isLicensed && (paired != null))
                {
                    paired.Update();
                }
                if (PlatformKey.isLicensed && (device is SOLNOTEC.BaseClass.CPLLCHVACDevice))
                {
                    hvacOverview?.update(device);
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972346187), e);
            }
        }

        /// <summary>
        /// Once holdReleased is set nothing is held; otherwise a fallback release is scheduled 300
        /// later.
        /// </summary>
        private void holdIntegrator()
        {
            onConsole?.Invoke(ap.mt(972344491));
            lock (holdLock)
            {
                if (holdReleased)
                {
                    return;
                }
                Integrator?.holdSaved();
            }
            releaseIntegratorLater(300);
        }

        /// <summary>
        /// For example, a hold at apply time takes signal 1 with 300;
        /// handleApplyConfigurationItemsReturn then takes signal 2 with 5. If the first timer still
        /// fires, 1 no longer matches holdSignal and it does nothing.
        /// </summary>
        private void releaseIntegratorLater(int seconds)
        {
            onConsole?.Invoke(string.Format(ap.mt(972344456), seconds));
            lock (holdLock)
            {
                holdTimer?.Dispose();
                holdTimer = null;
                int signal = ++holdSignal;
                if (!holdReleased)
                {
                    holdTimer = new SOLNOTEC.Support.SOLNOTECTimer(delegate { releaseIntegrator(signal); }, seconds, false, false);
                }
            }
        }

        private void releaseIntegrator(int signal)
        {
            onConsole?.Invoke(string.Format(ap.mt(972344563), signal));
            try
            {
                lock (holdLock)
                {
                    if ((signal != holdSignal) || holdReleased)
                    {
                        return;
                    }
                    holdTimer?.Dispose();
                    holdTimer = null;
                }
                Integrator?.releaseSaved();
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972344539), e);
            }
        }

        /// <summary>
        /// Used only by Dispose: it blocks future holds, invalidates pending timers, and releases
        /// only if the integrator is still holding.
        /// </summary>
        private void releaseIntegratorNow()
        {
            onConsole?.Invoke(ap.mt(972344327));
            try
            {
                lock (holdLock)
                {
                    holdReleased = true;
                    holdSignal++;
                    holdTimer?.Dispose();
                    holdTimer = null;
                }
                if ((Integrator != null) && Integrator.isHolding)
                {
                    Integrator.releaseSaved();
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972344327), e);
            }
        }

        /// <summary>
        /// Needs Integrator from beginPlatform and must run before endPlatform, so
        /// establishController finds Transport and wires it in.
        /// </summary>
        protected void establishSerial(long baud = 9600, long databits = 8, long stopbits = 1, string parity = "None")
        {
            onConsole?.Invoke(string.Format(ap.mt(972344421), baud, databits, stopbits, parity));
            Integrator.establishSerial(baud, databits, stopbits, parity);
            Transport = new Crestron.DeviceDrivers.SDK.EntityModel.DriverEntityTransportTxChannel();
            Transport.DataReceived += serialReceived;
        }

        /// <summary>
        /// Virtual hook; this base version only logs the received data as hex.
        /// </summary>
        protected virtual void serialReceived(object sender, Crestron.DeviceDrivers.SDK.Events.GenericEventArgs<string> e)
        {
            onConsole?.Invoke(ap.mt(972344412) + SOLNOTEC.Support.SOLNOTECCopy.ToHex(SOLNOTEC.Support.SOLNOTECCopy.StringToBytes(e?.Data ?? string.Empty), false, string.Empty));
        }

        protected void establishController()
        {
            onConsole?.Invoke(string.Format(ap.mt(972344711), Transport != null));
            if (Transport != null)
            {
                // The transport set and unset delegates are passed only when a serial transport
                // exists.
                ConfigurationController = new Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController(Integrator.Args, ApplyConfigurationItems, Transport.SetTransportImplementation, Transport.UnsetTransportImplementation);
            }
            else
            {
                ConfigurationController = new Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController(Integrator.Args, ApplyConfigurationItems, null, null);
            }

            Integrator.ConfigurationController = ConfigurationController;
        }

        protected bool isSerialStep(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            onConsole?.Invoke(string.Format(ap.mt(972344822), action, stepId));
            // Defaults always count; an update counts only for the serial step.
            return (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ApplyDefaults) || ((action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.UpdateValue) && (stepId == ap.mt(972396395)));
        }

        /// <summary>
        /// Returns false when there is no transport or the configured key is blank; returns true
        /// without calling SetChannelId when the key is the one already set.
        /// </summary>
        protected bool setSerialChannel()
        {
            string key = (Integrator.getString(ap.mt(972396412)) ?? string.Empty).Trim();
            onConsole?.Invoke(ap.mt(972344794) + key + ap.mt(972417748) + serialKey + ap.mt(972398185));

            if ((Transport == null) || (key == string.Empty))
            {
                return false;
            }

            if (key == serialKey)
            {
                return true;
            }

            Transport.SetChannelId(key);
            serialKey = key;
            return true;
        }

        /// <summary>
        /// Refuses while no channel has been set; a send that throws is logged and returns false.
        /// </summary>
        protected bool sendSerial(string payload)
        {
            onConsole?.Invoke(ap.mt(972344576) + SOLNOTEC.Support.SOLNOTECCopy.ToHex(SOLNOTEC.Support.SOLNOTECCopy.StringToBytes(payload), false, string.Empty));
            if ((Transport == null) || (serialKey == string.Empty))
            {
                onConsole?.Invoke(ap.mt(972344687));
                return false;
            }
            try
            {
                Transport.Send(payload);
                return true;
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972344992), e);
            }

            return false;
        }

        /// <summary>
        /// Must run before establishSerial and endPlatform; with solnotec true it also adds the
        /// link step, the URL item and the saved reset list.
        /// </summary>
        protected void beginPlatform(bool solnotec = true)
        {
            onConsole?.Invoke(string.Format(ap.mt(972344974), solnotec));
            Integrator = new CPLLCIO(SOLNOTECApplyable, ConfigurationControllerArgs);
            if (SOLNOTECDevelopmentMode)
            {
                Integrator.onConsole = toConsole;
            }

            Integrator.onException = onException;
            if (solnotec)
            {
                establishSOLNOTEC();
            }
        }

        protected void establishSOLNOTEC()
        {
            onConsole?.Invoke(ap.mt(972345079) + this.Device?.URL);
            Integrator.addStep(ap.mt(972411980));
            Integrator.addLM(this.Device.URL);
            // Registers a saved item under the same key that usesPairedReset, loadResetList and
            // saveResetList use.
            Integrator.addSaved<string>(ap.mt(972345709), string.Empty);
        }

        protected void endPlatform()
        {
            onConsole?.Invoke(ap.mt(972345054));
            // Fills in the definition items before the configuration controller is created from
            // Integrator.Args.
            CPLLCIO.fillIn(Integrator.Args.Definition.Items);
            establishController();
        }

        protected bool isLinkStep(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            onConsole?.Invoke(string.Format(ap.mt(972344893), action, stepId));
            return (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ApplyDefaults) || ((action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.UpdateValue) && (stepId == ap.mt(972411980)));
        }

        protected bool isTcpStep(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            onConsole?.Invoke(string.Format(ap.mt(972344931), action, stepId));
            return (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ApplyDefaults) || ((action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.UpdateValue) && (stepId == ap.mt(972396253)));
        }

        /// <summary>
        /// The flag is read under linkLock by pairDevice.
        /// </summary>
        protected void linkBegun()
        {
            onConsole?.Invoke(ap.mt(972344904));
            lock (linkLock)
            {
                linking = true;
            }
        }

        protected void linkEnded()
        {
            onConsole?.Invoke(ap.mt(972345257));
            lock (linkLock)
            {
                linking = false;
                // Publishes under linkLock, so it cannot run between a pairDevice's establish and
                // its own check of linking.
                onEnd();
            }
        }

        /// <summary>
        /// Skips filtered devices and null factory results; the factory runs only after the filter
        /// passes. Outside a link, each pairing is published at once.
        /// </summary>
        protected void pairDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, System.Func<SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> make)
        {
            onConsole?.Invoke(ap.mt(972345238) + device?.ID);
            lock (linkLock)
            {
                if (filterPairedDevice(device))
                {
                    return;
                }
                SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension extension = make();
                if (extension == null)
                {
                    return;
                }
                establishPairedDevice(extension, device, extension.UxCategory);
                if (!linking)
                {
                    onEnd();
                }
            }
        }

        protected bool isLinkThread
        {
            get
            {
                return Thread.CurrentThread.ManagedThreadId == linkThread;
            }
        }

        protected bool isApplyThread
        {
            get
            {
                return Thread.CurrentThread.ManagedThreadId == applyThread;
            }
        }

        protected bool linkWasRefused
        {
            get
            {
                return linkRefused;
            }
        }

        /// <summary>
        /// Records the calling thread so refusedLink can tell link or apply context; the ids are
        /// cleared in finally even when link throws.
        /// </summary>
        protected bool runLink(bool apply, System.Func<bool> link)
        {
            onConsole?.Invoke(string.Format(ap.mt(972345333), apply));
            linkRefused = false;
            linkThread = Thread.CurrentThread.ManagedThreadId;
            applyThread = (apply) ? linkThread : 0;
            try
            {
                return link();
            }
            finally
            {
                linkThread = 0;
                applyThread = 0;
            }
        }

        /// <summary>
        /// On the apply thread the invalid action runs so the error becomes a configuration error;
        /// on any other thread the message is only logged.
        /// </summary>
        protected void refusedLink(System.Action invalid, string message)
        {
            onConsole?.Invoke(string.Format(ap.mt(972345306), Thread.CurrentThread.ManagedThreadId, linkThread, applyThread));
            if (isLinkThread)
            {
                linkRefused = true;
            }
            if (isApplyThread)
            {
                if (invalid != null)
                {
                    invalid();
                }
            }
            else
            {
                onError(message);
            }
        }

        /// <summary>
        /// Records the error at once; the retry passed to linkAgain clears both the error and the
        /// no-answer mark when answered returns true.
        /// </summary>
        protected void noAnswerWatch(string id, string message, System.Func<bool> answered)
        {
            onConsole?.Invoke(ap.mt(972345101) + id);
            noAnswer(id, message);
            linkAgain(delegate
            {
                if (answered())
                {
                    noAnswers.Remove(id);
                    HandledInvalids.Remove(id);
                }
            });
        }

        protected void invalidIPAddress()
        {
            onConsole?.Invoke(ap.mt(972345207));
            CPLLCIO.invalidIPAddress(HandledInvalids, Integrator);
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke(ap.mt(972345183));
            CPLLCIO.invalidUsernamePassword(HandledInvalids, Integrator);
        }

        protected void invalidToken()
        {
            onConsole?.Invoke(ap.mt(972343438));
            CPLLCIO.invalidToken(HandledInvalids, Integrator);
        }

        protected void invalidURL()
        {
            onConsole?.Invoke(ap.mt(972343530));
            CPLLCIO.invalidURL(HandledInvalids, Integrator);
        }

        /// <summary>
        /// Messages for the same id are joined with a separator, so two calls for one item keep
        /// both texts.
        /// </summary>
        protected void invalidOption(string id, string message)
        {
            onConsole?.Invoke(ap.mt(972343496) + id + ap.mt(972418339) + message);
            string previous;
            HandledInvalids[id] = HandledInvalids.TryGetValue(id, out previous) ? (previous + ap.mt(972343346) + message) : message;
        }

        /// <summary>
        /// Adds the error and marks the id, so clearRetriedInvalids can drop it on a first apply
        /// while retrying.
        /// </summary>
        protected void noAnswer(string id, string message)
        {
            onConsole?.Invoke(ap.mt(972343355) + id + ap.mt(972418339) + message);
            invalidOption(id, message);
            noAnswers.Add(id);
        }

        /// <summary>
        /// Drops retried errors, shortens the hold to 5, and returns every error with the first
        /// message as the summary, or null when there are none.
        /// </summary>
        protected Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke(string.Format(ap.mt(972343320), HandledInvalids.Count));
            clearRetriedInvalids();
            releaseIntegratorLater(5);
            if (HandledInvalids.Count > 0)
            {
                return new Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors(HandledInvalids, HandledInvalids.Values.ToList()[0]);
            }
            return null;
        }

        /// <summary>
        /// Acts only on the first ApplyDefaults and only while the linker is retrying.
        /// </summary>
        private void clearRetriedInvalids()
        {
            onConsole?.Invoke(string.Format(ap.mt(972343366), firstApply));
            if (!firstApply)
            {
                return;
            }
            if (!linker.isRetrying)
            {
                return;
            }
            List<string> remove = HandledInvalids.Where(isRetriedInvalid).Select(item => item.Key).ToList();
            foreach (string id in remove)
            {
                HandledInvalids.Remove(id);
            }
            if (remove.Count > 0)
            {
                onConsole?.Invoke(string.Format(ap.mt(972343743), remove.Count));
            }
        }

        protected System.Action<string> toConsole
        {
            get
            {
                return consoleSink;
            }
        }

        /// <summary>
        /// Null outside development mode; with ?.Invoke the arguments, including string.Format
        /// calls, are then not evaluated.
        /// </summary>
        protected System.Action<string> onConsole
        {
            get
            {
                return SOLNOTECDevelopmentMode ? consoleSink : null;
            }
        }

        /// <summary>
        /// Always writes to the platform error log; the console copy appears only in development
        /// mode.
        /// </summary>
        protected void onException(string area, System.Exception ex)
        {
            onError(area + ap.mt(972406201) + ex.Message);
            Crestron.SimplSharp.ErrorLog.Error(area + ap.mt(972406201) + ex.Message);
        }

        protected void onError(string message)
        {
            onConsole?.Invoke(ap.mt(972374367) + ModuleName + ap.mt(972374666));
            onConsole?.Invoke(ap.mt(972374367) + ModuleName + ap.mt(972406201) + message);
            onConsole?.Invoke(ap.mt(972374367) + ModuleName + ap.mt(972374666));
        }

        private System.Action<string> getConsole()
        {
            return onConsole;
        }

        private void logToDebugger(string str)
        {
            Debugger.Log(str);
        }

        private void debugChanged(bool on)
        {
            handleDebug();
        }

        /// <summary>
        /// False when resources, the init logger or its setting is missing.
        /// </summary>
        private bool initLoggerDebug()
        {
            return Resources?.InitLogger?.DebugEnabled ?? false;
        }

        /// <summary>
        /// Notifies every subscribed child before logging the new state.
        /// </summary>
        private void licenseChanged()
        {
            onConsole?.Invoke(string.Format(ap.mt(972343755), PlatformKey.isLicensed));
            onPlatformLicense?.Invoke(PlatformKey.isLicensed);
            if (PlatformKey.isLicensed)
            {
                onConsole?.Invoke(ap.mt(972374367) + ModuleName + ap.mt(972343605));
            }
            else
            {
                onError(ap.mt(972374367) + ModuleName + ap.mt(972343552));
            }
        }

        private void extensionConsole(string next)
        {
            onConsole?.Invoke(next);
        }

        private void applyShadesChange(object change)
        {
            applyNativeChange(0);
        }

        private void applyFansChange(object change)
        {
            applyNativeChange(1);
        }

        private void applySensorsChange(object arg)
        {
            applyNativeChange(3);
        }

        /// <summary>
        /// Passes 2, which reaches the final else branches of applyNativeChange that handle power.
        /// </summary>
        private void applyPowerChange(object arg)
        {
            applyNativeChange(2);
        }

        private void applySecurityChange(object arg)
        {
            applyNativeChange(4);
        }

        private void touchRelaysCallback(object arg)
        {
            touchRelays();
        }

        /// <summary>
        /// saveLock orders concurrent saves; the list is joined under entityLock and written
        /// outside it, and nothing is written once disposing is set.
        /// </summary>
        private void saveResetList(object arg)
        {
            try
            {
                lock (saveLock)
                {
                    if (disposing)
                    {
                        return;
                    }
                    string joined;
                    lock (entityLock)
                    {
                        joined = string.Join(ap.mt(972418552), lateControllerIds.OrderBy(id => id));
                    }
                    Integrator.storeSaved<string>(ap.mt(972345709), joined, null);
                }
            }
            catch (System.Exception e)
            {
                onException(ap.mt(972345960), e);
            }
        }

        /// <summary>
        /// Counts as retried when the message equals that fixed text or the id was marked by
        /// noAnswer.
        /// </summary>
        private bool isRetriedInvalid(System.Collections.Generic.KeyValuePair<string, string> item)
        {
            return (item.Value == ap.mt(972418654)) || noAnswers.Contains(item.Key);
        }

        /// <summary>
        /// One pending swap: the PairedDevices key, the old child and its replacement.
        /// </summary>
        private sealed class Replacement
        {
            public string key;
            public CPLLCSDKPlatformExtension paired;
            public SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension fresh;
        }
    }
}
