/*
 * Runs a device driver's setup and configuration lifecycle. The constructor registers command
 * executors. beginExtension and endExtension then create Integrator and a configuration controller whose
 * apply callback is wrapped by handleApplyConfigurationItems. The prompt methods add setup items
 * in a fixed order. ApplyConfigurationItems passes submitted values to Integrator.Update, derives polling
 * and Settings from them and collects errors in eDict. After each apply, either a resend timer (no
 * errors) or a release timer (errors) is armed, guarded by _lock and the disposed flag. Static
 * helpers write name-keyed Properties inside batched updates and link buttons, PIN entry, sliders
 * and switches to device commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using SOLNOTEC.Support.Converters;


namespace SOLNOTEC.SDK.Extension
	{
	/// <summary>
	/// Base driver entity that is both the ICPLLCOwner handed to static link helpers and the
	/// ICPLLCConfigurable whose configuration callbacks drive the setup steps.
	/// </summary>
	public class CPLLCSDKExtensionBase : ReflectedAttributeDriverEntity, ICPLLCOwner, ICPLLCConfigurable
		{
		/// <summary>
		/// Stores the creation arguments, derives cfgArgs and registers the command executors; any
		/// exception is passed to onException instead of propagating, so the object can still exist
		/// with cfgArgs left null.
		/// </summary>
		protected CPLLCSDKExtensionBase
			(DriverControllerCreationArgs args, DriverImplementationResources resources, string id)
			: base(id)																			// SOLNOTEC Extension
			{
			try
				{
				Args				= args;
				Resources			= resources;
				onConsole?.Invoke($"     <DeviceDriver> Constructor : {isTesting}");
				// Uses base.ControllerId, which is only available once base(id) has run, so this
				// step cannot move ahead of the base constructor call.
				cfgArgs				= DataDrivenConfigurationControllerArgs.FromResources(args, resources, base.ControllerId);

				// Both executors are built from base.GetCommand and the resources logger and are
				// registered on this entity under an empty name.
				ExtensionDoCommandExecutor			doCommand	= new ExtensionDoCommandExecutor(base.GetCommand, resources.Logger);
				base.AddCommand(this, "", doCommand);
				ExtensionSetPropertyValueExecutor	setValue	= new ExtensionSetPropertyValueExecutor(base.GetCommand, resources.Logger);
				base.AddCommand(this, "", setValue);
				}
			catch (Exception ex)					{ onException("Constructor", ex); }
			}

		public bool isTesting { get; set; } = false;
		/// <summary>
		/// Starts true, so doNotUpdate does not block updates on licence grounds until something
		/// sets this false.
		/// </summary>
		public bool isLicensed { get; set; } = true;
		public bool isEnabled { get; set; } = false;
		/// <summary>
		/// Cleared by the initialize methods and onEnd, so the next onUpdate outside initialization
		/// calls onInitialize.
		/// </summary>
		public bool isInitialized { get; set; } = false;
		/// <summary>
		/// Set by onBegin and ApplyConfigurationItems and cleared only by onEnd; while true,
		/// onUpdate does nothing and doNotUpdate returns true.
		/// </summary>
		public bool initializing { get; set; } = false;
		public CPLLCIO Integrator { get; set; }												// SOLNOTEC IO Processor
		public DriverControllerCreationArgs Args { get; set; }						// SOLNOTEC Extension
		public DriverImplementationResources Resources { get; set; }				// SOLNOTEC Extension
		/// <summary>
		/// Assigned in endExtension and also copied onto Integrator there.
		/// </summary>
		public DataDrivenConfigurationController ConfigurationController { get; set; }	// SOLNOTEC Extension
		public DataDrivenConfigurationControllerArgs cfgArgs { get; set; }			// SOLNOTEC Extension
		public IComponentLogger Logger { get; set; }								// SOLNOTEC Extension
		/// <summary>
		/// Created only for serial devices in endExtension; it stays null otherwise.
		/// </summary>
		public DriverEntityTransportTxChannel Transport { get; set; }				// SOLNOTEC Extension
		public ReflectedAttributeDriverEntity Entity { get; set; }					// SOLNOTEC Extension
		/// <summary>
		/// Static helpers dereference owner.Base for PropertyChangeTracker, so it must be set
		/// before showUI or showTile run.
		/// </summary>
		public CPLLCSDKExtensionBase Base { get; set; } = null;						// SOLNOTEC Extension
		public SOLNOTECBaseDevice Device { get; set; } = null;							// SOLNOTEC Extension
		public CPLLCSDKDeviceSettings Settings { get; set; } = new CPLLCSDKDeviceSettings();		// SOLNOTEC Extension
		/// <summary>
		/// ApplyConfigurationItems checks keys here, such as "Polling Interval", "Polling Enabled"
		/// and "Shade Transition", to decide which values to read.
		/// </summary>
		public Dictionary<string, ICPLLCAttribute> Attributes { get; set; } = new Dictionary<string, ICPLLCAttribute>();		// SOLNOTEC Extension
		/// <summary>
		/// The presence of keys here gates UI work: "UI Device Page" enables onError and the UI
		/// definition methods, and "Is Online" enables setOnline and resendOnline.
		/// </summary>
		public Dictionary<string, ICPLLCProperty> Properties { get; set; } = new Dictionary<string, ICPLLCProperty>();			// SOLNOTEC Extension
		public Dictionary<string, ICPLLCTypeDefinition> TypeDefinitions { get; set; } = new Dictionary<string, ICPLLCTypeDefinition>();				// SOLNOTEC Extension
		public Dictionary<string, SOLNOTECEvent> Events { get; set; } = new Dictionary<string, SOLNOTECEvent>();				// SOLNOTEC Extension
		public Dictionary<string, SOLNOTECAction> Actions { get; set; } = new Dictionary<string, SOLNOTECAction>();			// SOLNOTEC Extension
		/// <summary>
		/// Replaced with an empty dictionary at the start of each ApplyConfigurationItems; any
		/// entry makes the apply return errors and arms the release timer instead of the resend
		/// timer.
		/// </summary>
		public Dictionary<string, string> eDict { get; set; } = new Dictionary<string, string>();						// SOLNOTEC Extension
		public string _module { get; set; } = string.Empty;																	// SOLNOTEC Extension
		/// <summary>
		/// Empty hook for derived drivers.
		/// </summary>
		public virtual void licenseStateChanged(bool state) { }														// SOLNOTEC Extension

		protected string _licenseKey { get; set; } = string.Empty;
		/// <summary>
		/// Holds the polling interval clamped by ApplyConfigurationItems and read by startPolling.
		/// </summary>
		protected int _pollingSeconds { get; set; } = 0;
		/// <summary>
		/// True only when a positive interval was configured and polling was not disabled.
		/// </summary>
		protected bool _hasPolling { get; set; } = false;
		protected string _name { get; set; } = string.Empty;

		public virtual void extensionLink() { }														// SOLNOTEC Extension
		#region Settings
		public static double ConvertToDouble<T>(T value)		{ return Convert.ToDouble(value); }

		/// <summary>
		/// Must run before any other method that uses Integrator, because it creates Integrator: from cfgArgs for
		/// extensions, or from the device model otherwise. The connection steps run only when
		/// establishSOLNOTEC is true.
		/// </summary>
		public void beginExtension
			(bool establishSOLNOTEC = false, bool link = true)													// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> extensionStart : {Settings.isExtension} : {isTesting}");
			if (Settings.isExtension)
				{
				// Build the CPLLCIO from config values
				Integrator				= new CPLLCIO(Attributes, cfgArgs);
				}
			else
				{
				// Build the CPLLCIO from a model
				Integrator				= new CPLLCIO(Attributes, Device.Model, Device.ID, Logger);
				}
			// Each call creates a fresh Integrator, so this subscription is never doubled on the same
			// instance.
			Integrator.onException		+= this.onException;
			// Console output reaches Integrator only when linking is requested and the driver is in
			// testing mode.
			if ((link) && (isTesting))							{ Integrator.onConsole		= this.toConsole;			}
			if (!establishSOLNOTEC)								{ return; }

			// TCP variants are chosen in priority order: login first, then password only, then
			// plain host and port.
			if ((Settings.isTcp) && (Settings.hasLogin))		{ Integrator.establishIP(Settings.defHost, Settings.defPort, Settings.defUsername, Settings.defPassword, Settings.loginRequired); }
			else if ((Settings.isTcp) && (Settings.hasPassword))	{ Integrator.establishIPPassword(Settings.defHost, Settings.defPort, Settings.defPassword, Settings.loginRequired); }
			else if (Settings.isTcp)							{ Integrator.establishIP(Settings.defHost, Settings.defPort); }
			// Checked separately from the TCP branch, so a device with both flags set gets both a
			// TCP and a serial step; the serial settings are fixed here.
			if (Settings.isSerial)								{ Integrator.establishSerial(9600, 8, 1, "CR,LF"); }
			Integrator.addStep($"Device");
			// Only extensions add this item, using Device.URL.
			if (Settings.isExtension)							{ Integrator.addLM(this.Device.URL); }
			}

		/// <summary>
		/// Depends on Integrator from beginExtension. It wraps func so that every configuration apply ends
		/// by scheduling a resend or a release, and only serial devices get transport set/unset
		/// callbacks.
		/// </summary>
		public void endExtension
			(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)		// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> extensionEnd : {Settings.isExtension} : {Settings.isSerial}");


			// If we prompted for icon Resources, build them into the config args if this is an extension
			if (Settings.promptIcons)							{ Integrator.addCrestronIcons(); }
			// Extensions fill in their definition items before the controller is built from
			// Integrator.Args.
			if (Settings.isExtension)							{ CPLLCIO.fillIn(Integrator.Args.Definition.Items); }


			// Creaate the configuration controller for configuration changes of the driver
			if (Settings.isSerial)
				{
				// The channel's set and unset methods are handed to the controller as transport
				// callbacks for serial devices.
				Transport		= new DriverEntityTransportTxChannel();
				// The lambda captures func, so each apply runs through
				// handleApplyConfigurationItems and its timer scheduling.
				ConfigurationController
								= new DelegateDataDrivenConfigurationController(Integrator.Args, 
									(a, b, c) => handleApplyConfigurationItems(func, a, b, c), Transport.SetTransportImplementation, Transport.UnsetTransportImplementation);
				}
			else
				{
				ConfigurationController
								= new DelegateDataDrivenConfigurationController(Integrator.Args, 
									(a, b, c) => handleApplyConfigurationItems(func, a, b, c), null, null);
				}



			// Save the configuration controller for later updates
			Integrator.ConfigurationController		= this.ConfigurationController;
			}
		/// <summary>
		/// Copies navigation and mode flags from Integrator into Settings, then clears isInitialized so the
		/// next onUpdate reinitializes.
		/// </summary>
		public void initializeUISettings()							// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> initializeUISettings");
			Settings.hasHome	= Integrator.getBool("Navigation Home");
			Settings.hasRoom	= Integrator.getBool("Navigation Room");
			Settings.hasClick	= Integrator.getBool("Navigation Click");


			// Provide the current desired mode of operation
			Settings.useOnlyFeedback	= Integrator.getBool("Use Only Feedback");
			Settings.hasTileOnly		= Integrator.getBool("Tile Only");
			Settings.hasAuto			= Integrator.getBool("Use Auto");
			Settings.pinExpire			= Integrator.getLong("PIN Expire");

			SOLNOTECBaseDeviceOpenCloseStop c		= Device as SOLNOTECBaseDeviceOpenCloseStop;
			// Tri-state devices are excluded even when they pass the cast, so their hasStop is
			// left untouched.
			if ((c != null) && !(Device is SOLNOTECTriStateDevice))
				{
				c.hasStop					= Integrator.getBool("Has Stop");
				// forceStop turns stop on even when the configured value is false.
				c.hasStop					= c.hasStop || Settings.forceStop;
				}

			isInitialized					= false;
			}
		/// <summary>
		/// Does nothing unless field prompts were enabled and the device is an open/close/stop
		/// type; those early returns also leave isInitialized unchanged.
		/// </summary>
		public void initializeFields()								// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> initializeFields");
			if (!Settings.promptFields)										{ return; }
			if (!(Device is SOLNOTECBaseDeviceOpenCloseStop))					{ return; }
			Settings.coverType				= Integrator.getString("Cover Type");
			Settings.iconClose				= Integrator.getString("UI Icon Close");
			Settings.uiClose				= Integrator.getString("UI Text Close");
			Settings.uiCloseFeedback		= Integrator.getString("UI Text Close Feedback");
			Settings.iconOpen				= Integrator.getString("UI Icon Open");
			Settings.uiOpen					= Integrator.getString("UI Text Open");
			Settings.uiOpenFeedback			= Integrator.getString("UI Text Open Feedback");
			isInitialized					= false;
			}
		/// <summary>
		/// Returns false for other device types without touching Settings; otherwise it also
		/// refreshes Settings.units.
		/// </summary>
		public bool initializeHasAuto()								// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> initializeHasAuto");
			if (!(Device is SOLNOTECBaseDeviceOpenCloseStop))					{ return false; }
			Settings.hasAuto				= Integrator.getBool("Use Auto");
			Settings.units					= Integrator.getLong("Units");
			return Settings.hasAuto;
			}
		/// <summary>
		/// Returns the effective flag: a forced setting wins over a false configured value, e.g.
		/// false from Integrator with forceFeedback true gives true.
		/// </summary>
		public bool initializeFeedbackOnly()						// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> initializeFeedbackOnly");
			Settings.useOnlyFeedback		= Integrator.getBool("Use Only Feedback");
			Settings.useOnlyFeedback		= Settings.useOnlyFeedback || Settings.forceFeedback;
			return Settings.useOnlyFeedback;
			}
		/// <summary>
		/// The current Device.isOn is passed to getSaved as the fallback, and nothing changes
		/// unless saved state is enabled.
		/// </summary>
		public void updateState()									// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> updateState : {Settings.useSaveState}");
			if (Settings.useSaveState)										{ Device.isOn = Integrator.getSaved("STATE", Device.isOn); }
			}
		/// <summary>
		/// Matches the reads in initializeFields but skips the promptFields check and leaves
		/// isInitialized unchanged.
		/// </summary>
		public void updateFieldsSettings()							// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> updateFieldsSettings");
			if (!(Device is SOLNOTECBaseDeviceOpenCloseStop))					{ return; }
			Settings.coverType				= Integrator.getString("Cover Type");
			Settings.iconClose				= Integrator.getString("UI Icon Close");
			Settings.uiClose				= Integrator.getString("UI Text Close");
			Settings.uiCloseFeedback		= Integrator.getString("UI Text Close Feedback");
			Settings.iconOpen				= Integrator.getString("UI Icon Open");
			Settings.uiOpen					= Integrator.getString("UI Text Open");
			Settings.uiOpenFeedback			= Integrator.getString("UI Text Open Feedback");
			}
		/// <summary>
		/// Converts configured transition times to milliseconds on open/close/stop devices, e.g. a
		/// "Shade Transition" of 5 gives 5000 for both directions.
		/// </summary>
		public void updateTransition()								// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> updateTransition");
			SOLNOTECBaseDeviceOpenCloseStop			c = Device as SOLNOTECBaseDeviceOpenCloseStop;
			if (c == null)													{ return; }
			// A single shade transition value takes precedence and is applied to both directions
			// before returning.
			if (Attributes.ContainsKey("Shade Transition"))					
				{
				c.transitionOpen			= Integrator.getLong("Shade Transition") * 1000;
				c.transitionClose			= c.transitionOpen;
				return;
				}

			c.transitionOpen				= Integrator.getLong("Transition Open") * 1000;
			c.transitionClose				= Integrator.getLong("Transition Close") * 1000;
			}




		/// <summary>
		/// Items are added to Integrator in the order called here. UI prompts are added only when hasUi is
		/// set, while addMissingUI always runs with the default values.
		/// </summary>
		public void standardPromptsExtension()							// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> standardPromptsExtension : {Settings.isExtension} : {Settings.hasUi}");
			if (Settings.isExtension)										{ Integrator.addLM(this.Device.URL); }

			if (Settings.hasUi)
				{
				if (Settings.promptScreen)									{ Integrator.addScreen(Settings.defHome, Settings.defRoom); }
				if (Settings.promptClick)									{ Integrator.addClick(Settings.defClick); }
				if (Settings.promptTileOnly)								{ Integrator.addTileOnly(Settings.defTileOnly); }
				if (Settings.promptAuto)									{ Integrator.addAuto(Settings.defAuto); }
				// No stop prompt is added when forceStop already forces stop on, or for tri-state
				// devices.
				if ((Settings.promptStop) && (!Settings.forceStop) && (!(Device is SOLNOTECTriStateDevice)))													{ Integrator.addStop(Settings.defStop, true); }
				if (Settings.promptFeedback)								{ Integrator.addFeedback(); }
				if (Settings.promptPin)										{ Integrator.addPinCode(Settings.forcePin); }
				}
			Integrator.addMissingUI(Settings.defHome, Settings.defRoom, Settings.defClick, Settings.defFeedback, Settings.defTileOnly);

			if (Settings.promptPolling)										{ Integrator.addPolling(Device, Settings.defPolling); }
			// Shade time and separate open/close transitions are mutually exclusive here, with
			// shade time winning; both use a default of 5, which updateTransition turns into 5000.
			if (Settings.promptShadeTime)									{ Integrator.addShadeTransition(5); }
			else if (Settings.promptTransition)								{ Integrator.addTransition(5, 5); }
			if (Settings.promptDrapeType)									{ Integrator.addDrapeType(Settings.defDrapeType); }
			// Added independently of the UI block and without the forceStop check used above.
			if (Settings.promptShadeStop)									{ Integrator.addStop(Settings.defStop, true); }
			if (Settings.promptFields)
				{
				Integrator.addControlsTitle(Settings.uiTitle);
				Integrator.addControlsClose(Settings.iconClose, Settings.textClose, Settings.uiClose, Settings.uiCloseFeedback);
				Integrator.addControlsOpen(Settings.iconOpen, Settings.textOpen, Settings.uiOpen, Settings.uiOpenFeedback);
				}
			}
		/// <summary>
		/// Adds a polling item with the device's defaults, and only when the device supports
		/// polling.
		/// </summary>
		public void pollingExtension()									// SOLNOTEC Extension
			{
			if (!Device.hasPolling)											{ return; }
			Integrator.addPolling(Device);
			}
		#endregion
		#region Polling
		/// <summary>
		/// Overridable scope object given to each poller and set as SOLNOTECPolling.ambient during
		/// configuration applies.
		/// </summary>
		public virtual object																// SOLNOTEC Extension
			pollingScope
			{
			get { return this; }
			}

		/// <summary>
		/// Replaced or cleared only while holding _lock.
		/// </summary>
		private SOLNOTECPolling			polling					= null;				// SOLNOTEC Extension

		/// <summary>
		/// Always disposes the current poller first, so a second call restarts polling with the
		/// latest interval. Any failing check leaves polling stopped; on each timeout the poller
		/// calls Device.pollingUpdate.
		/// </summary>
		public void startPolling()														// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> startPolling : {this._hasPolling} : {this._pollingSeconds}");

			lock (_lock)
				{
				polling?.Dispose();
				polling				= null;
				// After Dispose has set the flag, no new poller is created.
				if (isDisposed())									{ return; }
				if (!this._hasPolling)								{ return; }

				if (!this.Device.hasPolling)						{ return; }

				SOLNOTECPolling		p = new SOLNOTECPolling();
				p.scope				= this.pollingScope;
				p.onException		= this.onException;
				p.onTimedout		= this.Device.pollingUpdate;
				p.Start(this._pollingSeconds);

				polling				= p;
				}
			}

		public void stopPolling()													// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> stopPolling");
			lock (_lock)
				{
				polling?.Dispose();
				polling				= null;
				}
			}
		#endregion

		#region UI Attributes



		/// <summary>
		/// Empty hook for derived drivers.
		/// </summary>
		public virtual void insertAttributes()						{ }							// SOLNOTEC Extension
		#endregion

		#region UI Properties


		/// <summary>
		/// Creates the main properties first, then the UI page property; calling it again replaces
		/// the dictionary entries with new property objects.
		/// </summary>
		public void beginProperties(string item = "")								// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> beginProperties : {item} : {this.Device.Name} : {Settings.promptPin}");

			establishPropertiesMain();
			establishPropertiesUI();
			}
		/// <summary>
		/// Adding this key is what enables onError display and the enable/disable UI definition
		/// methods.
		/// </summary>
		public void establishPropertiesUI()											// SOLNOTEC Extension
			{
			Properties["UI Device Page"]
								= new SOLNOTECProperty<string>(this, "UI Device Page", null);
			}
		/// <summary>
		/// Calls Remove on the property before dropping its key; does nothing when the key is
		/// absent.
		/// </summary>
		public void removePropertiesUI()											// SOLNOTEC Extension
			{
			if (!Properties.ContainsKey("UI Device Page"))	{ return; }
			Properties["UI Device Page"].Remove();
			Properties.Remove("UI Device Page");
			}


		/// <summary>
		/// Value types here must match the casts elsewhere: string for the tile and message
		/// entries, bool for "Is Online".
		/// </summary>
		public void establishPropertiesMain()										// SOLNOTEC Extension
			{
			Properties["Attention Icon"]	= new SOLNOTECProperty<string>(this, "Attention Icon", null);


			Properties["Device State"]		= new SOLNOTECProperty<string>(this, "Device State", null);
			Properties["Tile Title"]		= new SOLNOTECProperty<string>(this, "Tile Title", null);
			Properties["Help Message"]		= new SOLNOTECProperty<string>(this, "Help Message", null);
			Properties["Tile Text"]			= new SOLNOTECProperty<string>(this, "Tile Text", null);
			Properties["Is Online"]			= new SOLNOTECProperty<bool>(this, "Is Online", null);
			}
		#endregion
		#region UI Actions


		/// <summary>
		/// Only logs in testing mode; derived drivers add their own actions.
		/// </summary>
		public void beginActions(string item = "")									// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> beginActions : {item} : {this.Device.Name} : {this.Settings.hasActions}");
			}
		#endregion
		#region UI Events


		/// <summary>
		/// Only logs in testing mode; derived drivers add their own events.
		/// </summary>
		public void beginEvents(string item = "")									// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> beginEvents : {item} : {this.Device.Name} : {this.Settings.hasEvents}");
			}
		#endregion
		#region Update the attributes / properties / etc.
		// Called initially when the device is first activated, and again if 
		// the user tweaks the configuration of this device to cause the 
		// CrestronDriverPackage to apply a configuration change to the device.
		// This handles all changes to Attributes; Properties; and Actions.
		// The calls to :
		//		base.CreateValueForObject()
		//		base.CreateValueForObjects()
		//		base.CreateValueForEntries()
		// may return null; in which case the relevanthas been lost,
		// handle this gracefully.
		// ** Establish the Platform JSON information during the appropriate openning contosller return.
		// ** During ApplyConfiguration, modify the JSON as needed to accurately represent the device.

		// This callback is only executed by devices that use DataDrivenConfigurationController
		// to handle configuration. The Platform requires specific handling for assorted configuration
		// actions (like presenting UI, validating values, etc). This is useful only for drivers
		// that cannot determine the list of reflected attributes and categories of interest
		// until the point of actual communication with an actual device. Regular device drivers
		// will not begin this configuration until a communication session is open. At this point,
		// the JSON has been previously created, and there is not much to be done here, other than to
		// send values to the driver to establish communication with a device. The use of a Preview
		// task step is to allow a device settings review BEFORE opening communication with the device.
		// This is usually used to fill in default options in dropdown controls; the device driver then
		// uses those settings to do one final check for proper login of the device.
		protected virtual Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors
			ApplyConfigurationItems						// SOLNOTEC Extension
			(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId, 
			IDictionary<string, DriverEntityValue?> values
			)
			{ 
			onConsole?.Invoke($"     <DeviceDriver> ApplyConfigurationItems : {action.ToString()} : {stepId}");

			// The ambient polling scope is set before anything else, so it is in place for every
			// step in this apply, including early returns.
			SOLNOTECPolling.ambient					= this.pollingScope;
			// A fresh dictionary per call keeps errors from a previous apply out of this result.
			this.eDict								= new Dictionary<string, string>();

			// The step id is compared exactly, case included, and the match returns with no state
			// change or timers.
			if (stepId == "FInish")								{ return null; } 


			// Reinitialize only resends live values and returns no errors, leaving flags and
			// timers as they are.
			if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Reinitialize)
				{
				Integrator?.resendLive();
				return null;
				}


			// Marks initialization so onUpdate skips and doNotUpdate returns true until onEnd.
			// Pending timers are cancelled so an earlier resend or release cannot fire mid-update,
			// and the saved hold is later ended by releaseSaved from the resend or release timer
			// or from Dispose.
			initializing							= true;
			isInitialized							= false;
			cancelTimers();
			Integrator?.holdSaved();
			try
				{
				#region Update All from Values
				// Integrator is used here without the null guard seen above, so a missing Integrator ends in the
				// catch below.
				Integrator.Update(values);
				#endregion

				#region Program Attributes - Polling
				this._hasPolling					= false;
				// Polling stays off unless an interval attribute exists; a missing "Polling
				// Enabled" attribute counts as enabled.
				if (Attributes.ContainsKey("Polling Interval"))
					{
					bool		enabled	= true;
					if (Attributes.ContainsKey("Polling Enabled")) { enabled = Integrator.getBool("Polling Enabled"); }
					this._pollingSeconds			= (int) Integrator.getLong("Polling Interval");
					this._hasPolling				= enabled && (this._pollingSeconds > 0);

					if (this._hasPolling)
						{
						// Clamps to [max(1, pollingMin), max(pollingMin, pollingMax)], e.g. with
						// min 10 and max 300, 5 becomes 10 and 500 becomes 300; with min 30 and
						// max 0, the upper bound becomes 30.
						this._pollingSeconds		= Math.Min(Math.Max(this._pollingSeconds, Math.Max(1, this.Device.pollingMin)), Math.Max(this.Device.pollingMin, this.Device.pollingMax));
						}
					}
				#endregion
				// These refresh Settings and the device from the values Integrator just received, so they
				// must follow Integrator.Update.
				initializeHasAuto();
				initializeFeedbackOnly();
				initializeFields();
				updateTransition();
				updateState();
				onConsole?.Invoke($"                                  : isEnabled : {isEnabled}");
				// Success and failure both return through the same helper, so timers are
				// rescheduled even after an exception, while initializing stays true until onEnd.
				return handleApplyConfigurationItemsReturn();
				}
			catch (Exception ex)					{ onException("Updating Values", ex);		}
			return handleApplyConfigurationItemsReturn();
			}
		/// <summary>
		/// Schedules timers itself only when not called inside handleApplyConfigurationItems, whose
		/// finally block schedules instead, so one apply arms one timer. Any errors are returned
		/// together with the first value in eDict's enumeration as the message.
		/// </summary>
		public Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors
			handleApplyConfigurationItemsReturn()
			{ 
			onConsole?.Invoke($"     <DeviceDriver> handleApplyConfigurationItemsReturn : {eDict.Count} : {_applying}");
			if (!_applying)
				{
				if (eDict.Count == 0)				{ scheduleResend();	}
				else								{ scheduleRelease();	}
				}

			if (eDict.Count > 0)					{ return new Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors(eDict, eDict.Values.ToList()[0]); }
			return null;
			} 
		/// <summary>
		/// True only while the wrapped apply function runs.
		/// </summary>
		private bool				_applying				= false;		// SOLNOTEC Extension
		/// <summary>
		/// Runs the controller's apply function and, in a finally block, arms the resend timer for
		/// a null result or the release timer otherwise. If func throws, the local result is still
		/// null, so a resend is scheduled and the exception then propagates.
		/// </summary>
		private Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors
			handleApplyConfigurationItems				// SOLNOTEC Extension
			(
			DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func,
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId, 
			IDictionary<string, DriverEntityValue?> values
			)
			{
			onConsole?.Invoke($"     <DeviceDriver> handleApplyConfigurationItems : {action.ToString()} : {stepId}");
			Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors		result			= null;
			_applying							= true;
			try
				{
				result							= func(action, stepId, values);
				}
			finally
				{
				_applying						= false;
				if (result == null)					{ scheduleResend(); }
				else								{ scheduleRelease(); }
				}
			return result;
			}

		/// <summary>
		/// Sets _disposed under the lock first, so later schedule and polling calls create nothing.
		/// A saved-value hold still open from ApplyConfigurationItems is then released outside the
		/// lock, and base.Dispose runs even if that step threw.
		/// </summary>
		public override void Dispose()												// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> Dispose");
			try
				{
				lock (this._lock)
					{
					_disposed			= true;
					this.getResendTimer()?.Dispose();
					this.getReleaseTimer()?.Dispose();
					this.setResendTimer(null);
					this.setReleaseTimer(null);
					this.polling?.Dispose();
					this.polling		= null;
					}
				if ((Integrator != null) && (Integrator.isHolding)) { Integrator.releaseSaved(); }
				}
			catch (Exception ex)					{ this.onException("Dispose", ex); }
			base.Dispose();
			}

		/// <summary>
		/// Guards the two timers, the poller and the disposed flag.
		/// </summary>
		private readonly object				_lock						= new object();	// SOLNOTEC Extension
		private bool						_disposed					= false;		// SOLNOTEC Extension

		private SOLNOTECTimer					getResendTimer()			{ return _resendTimer; }
		private void						setResendTimer(SOLNOTECTimer value)		{ _resendTimer		= value; }
		/// <summary>
		/// At most one of the resend and release timers is live, because each scheduler disposes
		/// the other before creating its own.
		/// </summary>
		private SOLNOTECTimer					_resendTimer				= null;			// SOLNOTEC Extension

		private SOLNOTECTimer					getReleaseTimer()			{ return _releaseTimer; }
		private void						setReleaseTimer(SOLNOTECTimer value)		{ _releaseTimer		= value; }
		private SOLNOTECTimer					_releaseTimer				= null;			// SOLNOTEC Extension
		/// <summary>
		/// Replaces any pending resend with a release timer whose callback only releases saved
		/// values. This is the path taken when an apply reported errors.
		/// </summary>
		private void scheduleRelease()												// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> scheduleRelease");
			lock (_lock)
				{
				this.getResendTimer()?.Dispose();
				this.setResendTimer(null);

				this.getReleaseTimer()?.Dispose();
				this.setReleaseTimer(isDisposed() ? null : new SOLNOTECTimer(this.releaseSavedValues, 5, false, false));
				}

			}
		/// <summary>
		/// Drops both timers without running their callbacks.
		/// </summary>
		private void cancelTimers()													// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> cancelTimers");
			lock (_lock)
				{
				this.getResendTimer()?.Dispose();
				this.getReleaseTimer()?.Dispose();
				this.setResendTimer(null);
				this.setReleaseTimer(null);
				}
			}
		/// <summary>
		/// Replaces any pending release with a resend timer whose callback, resendProperties, also
		/// releases saved values before resending.
		/// </summary>
		private void scheduleResend()												// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> scheduleResend");
			lock (_lock)
				{
				this.getReleaseTimer()?.Dispose();
				this.setReleaseTimer(null);

				this.getResendTimer()?.Dispose();
				this.setResendTimer(isDisposed() ? null : new SOLNOTECTimer(this.resendProperties, 5, false, false));
				}
			}
		private bool isDisposed()													// SOLNOTEC Extension
			{ return this._disposed; }

		/// <summary>
		/// Timer callback for the error path; it tolerates a null Integrator.
		/// </summary>
		private void releaseSavedValues()											// SOLNOTEC Extension
			{ Integrator?.releaseSaved(); }

		/// <summary>
		/// Invoked after resendProperties completes its batch, and skipped if the resend threw.
		/// </summary>
		public Action								onResent					= null;		// SOLNOTEC Extension
		/// <summary>
		/// Invoked at the end of every onEnd call.
		/// </summary>
		public Action								onEnded						= null;		// SOLNOTEC Extension




		/// <summary>
		/// Set by commandArrived and cleared by resendOnline when "Is Online" is false; while set,
		/// resendOnline skips its toggle.
		/// </summary>
		private bool _heardFromHome					= false;					// SOLNOTEC Extension
		public bool heardFromHome					{ get { return this._heardFromHome; } }// SOLNOTEC Extension

		private void setHeardFromHome(bool value)	{ this._heardFromHome = value; }		// SOLNOTEC Extension

		// Property Mutation Methods
		// Methods that arbitrarily mutate Property state (not as callbacks from Event to Action graphs, just user code)
		// must start a Property change batch before making changes and complete that batch when the mutations are
		// complete. This ensures that derived state is properly evaluated and linked elements are properly updated.
		// Drivers that fail to do this will see errors for calls to undeclared Actions and missing updates to
		// Properties tied to UI elements due to the prohibition against direct driver invocation of Actions (see
		// https://sdkcon78221.crestron.com/sdk/DM_Driver_Prog_Ref/Content/Topics/Objects/Event-Action-Callbacks.htm#preventing)
		public void resendOnline()													// SOLNOTEC Extension
			{
			try
				{
				ICPLLCProperty	t	;
				if (!Properties.TryGetValue("Is Online", out t))					{ return; }
				if(t == null)														{ return; }
				// A false value, or a property that is not a SOLNOTECProperty<bool>, both clear
				// the flag and stop here.
				if (!((t as SOLNOTECProperty<bool>)?.Value??false))
					{
					setHeardFromHome(false);
					return;
					}
				if (heardFromHome)													{ return; }
				onConsole?.Invoke($"     <DeviceDriver> resendOnline");

				SOLNOTECProperty<bool>			p	= t as SOLNOTECProperty<bool>;
				if (p == null)														{ t.Resend(); return; }
				// Setting false then true forces a change to be published even when the value was
				// already true.
				p.Value								= false;
				p.Value								= true;
				}
			catch (Exception ex)					{ onException("resendOnline", ex); }


			}
		/// <summary>
		/// Records that a command arrived, so resendOnline leaves "Is Online" alone until it next
		/// reads false.
		/// </summary>
		public void commandArrived()												// SOLNOTEC Extension
			{
			setHeardFromHome(true);
			}
		/// <summary>
		/// Ends any saved-value hold, then resends every property inside one batched update. The
		/// values are copied to a list so changes to Properties during the resend do not break the
		/// loop, and null entries are skipped.
		/// </summary>
		public void resendProperties()												// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> Resend : {Properties.Count}");
			// Make sure we resend any saved properties so they get saved in the UI
			try
				{
				Integrator?.releaseSaved();
				using (PropertyChangeTracker.StartBatchedUpdate())							// This sets the Property Change wrapper
					{
					foreach (ICPLLCProperty p in Properties.Values.ToList())	{ p?.Resend(); }
					}
				onResent?.Invoke();
				}
			catch (Exception ex)					{ onException("Resend", ex); }
			}
		#endregion

		#region UI Settings for Navigation from Config Screen


		/// <summary>
		/// Restores click and tile-only from the configured values before updating the UI
		/// definition; nothing happens without the UI page property.
		/// </summary>
		public virtual void enableUIDefinition()												// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> enableUIDefinition : {Properties.ContainsKey("UI Device Page")}");
			if (!Properties.ContainsKey("UI Device Page"))			                 { return; }

			Settings.hasClick			= Integrator.getBool("Navigation Click");
			Settings.hasTileOnly		= Integrator.getBool("Tile Only");
			updateUiDefinition();
			}
		/// <summary>
		/// Forces click and tile-only to the given values, by default click off and tile-only on,
		/// then updates the UI definition.
		/// </summary>
		public virtual void disableUIDefinition											// SOLNOTEC Extension
			(
			string message				= "",
			bool click					= false, bool tile				= true
			)
			{
			onConsole?.Invoke($"     <DeviceDriver> disableUIDefinition : {Properties.ContainsKey("UI Device Page")}");
			if (!Properties.ContainsKey("UI Device Page"))			                 { return; }

			Settings.hasClick			= click;
			Settings.hasTileOnly		= tile;
			updateUiDefinition();
			}

		/// <summary>
		/// The base version only logs; derived drivers build the page here.
		/// </summary>
		public virtual void updateUiDefinition()												// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> updateUiDefinition : {Settings.hasClick} : {Settings.hasTileOnly} : {Settings.hasHome} : {Settings.hasRoom}");
			}

		/// <summary>
		/// Example: after onError with hasError true, this returns true until onEnd(true) clears
		/// the latch, and it also returns true while initializing or unlicensed.
		/// </summary>
		public virtual bool doNotUpdate()															// SOLNOTEC Extension (Allow initial update flags to pass first)
			{
			onConsole?.Invoke($"     <DeviceDriver> doNotUpdate : {_hasError} : {initializing} : {isLicensed}");
			return ((_hasError) || (initializing) || (!isLicensed));
			}
		#endregion
		#region ICPLLCOwner


		/// <summary>
		/// Returns the stored delegate regardless of testing mode, which is why beginExtension
		/// passes this one to Integrator.
		/// </summary>
		public Action<string>					toConsole				{ get { return _console; } }
		/// <summary>
		/// Returns null outside testing mode, so every onConsole?.Invoke in the class is skipped
		/// then; the setter stores the delegate either way.
		/// </summary>
		public Action<string>					onConsole				{ get { if (!isTesting) { return null; } return _console; } set { _console = value; } }
		private Action<string>					_console				= null;		// SOLNOTEC Extension
		/// <summary>
		/// Marks initialization and shows "Initializing" with hasError false, so the error latch
		/// stays open for a real error later; it is ignored if an error is already latched.
		/// </summary>
		public virtual void						onBegin()													{ onConsole?.Invoke($"     <DeviceDriver> onBegin"); initializing = true; onError("Initializing", "icGears", false); }
		public virtual void						onEnd()														{ this.onEnd(false); }
		/// <summary>
		/// Clears the flags and then calls onUpdate, which sees initializing false and
		/// isInitialized false, so every onEnd leads to onInitialize before onEnded fires. Only
		/// reset true clears the error latch.
		/// </summary>
		public virtual void onEnd(bool reset)														// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> onEnd : {reset}");
			if (reset) { _hasError = false; }
			initializing		= false;
			isInitialized		= false;
			onUpdate();
			onEnded?.Invoke();
			}
		/// <summary>
		/// Logs the area and message but does not set the error latch.
		/// </summary>
		public virtual void						onException(string area, Exception ex)								{ onErrorLog($"{area} : {ex.Message}"); ErrorLog.Exception(area, ex); } // SOLNOTEC Extension

		/// <summary>
		/// Re-enables the UI definition, then ends with reset true so an earlier error such as
		/// "License Expired" no longer blocks updates.
		/// </summary>
		public virtual void						onIsLicensed()												// SOLNOTEC Extension
			{
			enableUIDefinition();
			onEnd(true);
			}
		/// <summary>
		/// These four latch an error, so only the first one reaches the tile until the latch is
		/// reset.
		/// </summary>
		public virtual void						onLicenseExpired()			{ onError("License Expired" , "icGearOn", true); }
		public virtual void						onInvalidLogin()			{ onError("Invalid Login"   , "icGearOn", true); }
		public virtual void						onInvalidURL()				{ onError("Invalid URL"     , "icGearOn", true); }
		public virtual void						onDuplicatePort()			{ onError("Duplicate Port"  , "icGearOn", true); }
		#region Error Handling
		public bool								_hasError				{ get { return _error; } set { _error = value; } }
		private bool							_error					= false;		// SOLNOTEC Extension


		/// <summary>
		/// The first error wins. For example, onInvalidLogin followed by onLicenseExpired shows
		/// only "Invalid Login" until onEnd(true). The latch is set even when there is no UI page
		/// property to show the message on.
		/// </summary>
		public virtual void						onError(string message, string icon = "icAlertRegular", bool hasError = true)								// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> onError : {message} : {icon} : {hasError} : {Properties.ContainsKey("UI Device Page")}");
			if (_hasError) {															return;		}
			_hasError				= hasError;
			if (!Properties.ContainsKey("UI Device Page")) {							return;		}
			using (PropertyChangeTracker.StartBatchedUpdate())							// This sets the Property Change wrapper
				{
				((SOLNOTECProperty<string>) Properties["Attention Icon"]).Value						= icon;
				((SOLNOTECProperty<string>) Properties["Device State"]).Value							= string.Empty;
				((SOLNOTECProperty<string>) Properties["Help Message"]).Value							= message;
				((SOLNOTECProperty<string>) Properties["Tile Text"]).Value								= message;
				}
			// Passes the message but keeps the defaults, so click is turned off and tile-only on.
			disableUIDefinition(message);
			}
		/// <summary>
		/// Always writes a three-line block to the error log; the console copy appears only in
		/// testing mode.
		/// </summary>
		public void								onErrorLog(string message)													// SOLNOTEC Extension
			{
			ErrorLog.Error($"*** DeviceDriver : {_module} : **********************");
			ErrorLog.Error($"*** DeviceDriver : {_module} : {message}");
			ErrorLog.Error($"*** DeviceDriver : {_module} : **********************");

			if (!isTesting)																				{ return; }
			onConsole?.Invoke($"*** DeviceDriver : {_module} : ***********************");
			onConsole?.Invoke($"*** DeviceDriver : {_module} : {message}");
			onConsole?.Invoke($"*** DeviceDriver : {_module} : ***********************");
			}
		/// <summary>
		/// Empty hook for derived drivers.
		/// </summary>
		public virtual void onClear(string message)														{ }
		#endregion
		/// <summary>
		/// Empty hook, called by onUpdate after initialization has finished.
		/// </summary>
		public virtual void onInitialize()																{ }
		/// <summary>
		/// Does nothing while initializing, and calls onInitialize only when isInitialized is
		/// false.
		/// </summary>
		public virtual void onUpdate()								// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> onUpdate : {this.isInitialized} : {this.initializing}");
			if (this.initializing)									{ return; }
			if (!this.isInitialized)								{ onInitialize(); }
			}
		/// <summary>
		/// Public pass-throughs so code holding the owner interface can reach the protected base
		/// value factories and type lookup.
		/// </summary>
		public DriverEntityValue getDriverEntityObject						(object value) { return base.CreateValueForObject(value); }
		public DriverEntityValue getDriverEntityObjects<T>					(IEnumerable<T> value) { return base.CreateValueForObjects(value); }
		public DriverEntityValue getDriverEntity<T>							(IEnumerable<KeyValuePair<string, T>> value) { return base.CreateValueForEntries(value); }
		public EntityTypeInstance getTypeInstance							(string typeName) { return base.TypeLookup(typeName); }

		/// <summary>
		/// Passes the added entities and removed ids straight to the base sub-controller update.
		/// </summary>
		public void publishChildren(IEnumerable<ConfigurableDriverEntity> add, IEnumerable<string> remove)			// SOLNOTEC Extension
			{
			onConsole?.Invoke($"     <DeviceDriver> publishChildren");
			base.UpdateSubControllers(add, remove); 
			}

		/// <summary>
		/// Sets "Is Online" to licensed and device availability combined, e.g. licensed but
		/// unavailable gives false. Does nothing without the key, and the cast throws if the entry
		/// is not a bool property.
		/// </summary>
		public static void setOnline											// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			SOLNOTECBaseDevice						device,
			bool								licensed,
			Action<string>						console,
			string								item
			)
			{
			console?.Invoke($"     <DeviceDriver> setOnline : {item} : {device.Name} : {licensed} : {device.isAvailable}");
			if (!owner.Properties.ContainsKey("Is Online"))			{ return; }
			SOLNOTECProperty<bool>					p	= (SOLNOTECProperty<bool>) owner.Properties["Is Online"];
			p.Value									= (licensed) && (device.isAvailable);
			}
		/// <summary>
		/// Concatenates header, an empty "Disabled" page and an empty footer; only hasHome and
		/// hasRoom from the settings affect the result.
		/// </summary>
		public static string disabledUI											// SOLNOTEC Extension
			(
			CPLLCSDKDeviceSettings				settings,
			SOLNOTECBaseDevice						device,
			Action<string>						console,
			string								item
			)
			{
			console?.Invoke($"{item} : {device.Name} : ************************");

			return CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom)
				+ CPLLCSDKUIX.uiPageBegin("Disabled", true)
				+ CPLLCSDKUIX.uiPageEnd()
				+ CPLLCSDKUIX.uiFooter(string.Empty);
			}
		/// <summary>
		/// Writes the page markup and an empty Device State in one batch whether enabled or not.
		/// Requires owner.Base and both keys to exist, otherwise it throws.
		/// </summary>
		public static void showUI												// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			string								ui,
			bool								enabled,
			Action<string>						console
			)
			{
			console?.Invoke($"     <DeviceDriver> showUI : {enabled}");
			using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())				// This sets the Property Change wrapper
				{
				((SOLNOTECProperty<string>) owner.Properties["UI Device Page"]).Value  = ui;
				((SOLNOTECProperty<string>) owner.Properties["Device State"]  ).Value  = string.Empty;
				}
			}
		/// <summary>
		/// Same as the shorter overload, but also copies status into both the help message and the
		/// tile text.
		/// </summary>
		public static void showUI												// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			string								ui,
			bool								enabled,
			string								status,
			Action<string>						console
			)
			{
			console?.Invoke($"     <DeviceDriver> showUI : {enabled} : {status}");
			using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())				// This sets the Property Change wrapper
				{
				((SOLNOTECProperty<string>) owner.Properties["UI Device Page"]).Value  = ui;
				((SOLNOTECProperty<string>) owner.Properties["Device State"]  ).Value  = string.Empty;
				((SOLNOTECProperty<string>) owner.Properties["Help Message"]  ).Value  = status;
				((SOLNOTECProperty<string>) owner.Properties["Tile Text"]     ).Value  = status;
				}
			}
		/// <summary>
		/// Updates icon, title and both text entries in one batch so linked UI sees a single
		/// change.
		/// </summary>
		public static void showTile												// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			string								icon,
			string								title,
			string								text,
			Action<string>						console
			)
			{
			console?.Invoke($"     <DeviceDriver> showTile : {icon} : {title} : {text}");
			using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())				// This sets the Property Change wrapper
				{
				((SOLNOTECProperty<string>)owner.Properties["Attention Icon"]).Value	= icon;
				((SOLNOTECProperty<string>)owner.Properties["Tile Title"]).Value		= title;
				((SOLNOTECProperty<string>)owner.Properties["Help Message"]).Value		= text;
				((SOLNOTECProperty<string>)owner.Properties["Tile Text"]).Value		= text;
				}
			}
		

		/// <summary>
		/// Without a control, changed gets true once, right away. Otherwise each value change calls
		/// changed twice, first with the raw value and then combined with availability, e.g. true
		/// with the device unavailable gives true then false. Subscriptions use +=, so linking
		/// twice doubles the calls.
		/// </summary>
		public static void linkEnableDisable									// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			CPLLCSDKExtensionUIEnableDisable	enabled,
			SOLNOTECBaseDevice						device,
			Action<bool>						changed,
			Action<string>						console,
			Action<string, Exception>			exception,
			string								item
			)
			{
			if (owner?.isTesting ?? true)		{ console?.Invoke($"          <DeviceDriver> linkEnableDisable {item} : {device.Name} : {enabled != null}"); }

			if (enabled != null)
				{
				enabled.onConsole				= console;
				enabled.onException				+= exception;
				enabled.onValueChanged			+= (g) => { changed(g); changed(device.isAvailable && g); };
				}
			else
				{
				changed(true);
				}
			}
		/// <summary>
		/// pinCode is used without a null check. A lock shows the PIN page, and an unlock asks the
		/// owner's Base, if set, to rebuild the UI definition.
		/// </summary>
		public static void linkPinCode											// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			CPLLCSDKExtensionUIPinCode			pinCode,
			CPLLCSDKDeviceSettings				settings,
			SOLNOTECBaseDevice						device,
			Action<string>						console,
			Action<string, Exception>			exception,
			string								item
			)
			{
			if (owner?.isTesting ?? true)		{ console?.Invoke($"     <DeviceDriver> linkPinCode {item} : {device.Name} : Start"); }
			
			pinCode.onConsole					= console;
			pinCode.onException					+= exception;
			pinCode.Link(settings.isTesting);
			pinCode.onPinLocked                 += () => { pinCode.showPage(); };
			pinCode.onPinUnLocked				+= () => { owner.Base?.updateUiDefinition(); };
			}
		/// <summary>
		/// Does nothing for a null button and assigns the press handler with =, replacing any
		/// earlier one. A press while the PIN is locked only shows the PIN page; otherwise it
		/// records the command on the device before calling send. pinCode must not be null.
		/// </summary>
		public static void linkButton											// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			CPLLCSDKDeviceSettings				settings,
			SOLNOTECBaseDevice						device,
			CPLLCSDKExtensionUIButton			button,
			CPLLCSDKExtensionUIPinCode			pinCode,
			Action								send,
			Action<string>						console,
			Action<string, Exception>			exception,
			string								item
			)
			{
			if (owner?.isTesting ?? true)		{ console?.Invoke($"     <DeviceDriver> linkButton {item} : {device.Name} : {button?.Value.text}"); }
			if (button == null)													{ return; }

			button.onConsole					= console;
			button.onException					+= exception;
			button.onButtonPressed				= () => 
													{
														console?.Invoke("     <DeviceDriver> onButtonPressed");
														if (pinCode.isLocked) { pinCode.showPage(); return; }
														device.commandArrived(owner);
														send();
													};


			}
		/// <summary>
		/// Calls light on every use, so the current sub-light object is read at that moment. Absent
		/// lights are not linked, dimmable lights get the slider and others the toggle, and each
		/// change records the command before sending the light's new level or state through
		/// owner.Integrator.
		/// </summary>
		public static void linkSubLight											// SOLNOTEC Extension
			(
			ICPLLCOwner							owner,
			CPLLCSDKDeviceSettings				settings,
			SOLNOTECRelayLightsDevice				device,
			Func<SOLNOTECSubLight>					light,
			string								name,
			bool								level,
			CPLLCSDKExtensionUIToggleSlider<long>
												slider,
			CPLLCSDKExtensionUIToggleSwitch		toggle,
			Action<string>						console,
			Action<string, Exception>			exception,
			string								item
			)
			{
			if (owner?.isTesting ?? true)		{ console?.Invoke($"     <DeviceDriver> linkSubLight {item} : {device.Name} : {name} : {light.Invoke().isPresent} : {light.Invoke().hasLevel}"); }
			if (light.Invoke().isPresent)
				{
				if (light.Invoke().hasLevel)
					{
					slider.onConsole			= console;
					slider.onException			+= exception;
					slider.onValueChanged		+= (s) => { device.commandArrived(owner); owner.Integrator.sendProperty(light.Invoke().setLevel(s)); };
					// Initial slider value is the level times 100, rounded, e.g. 0.456 gives 46;
					// without level, an on light shows 100 and an off light gets no initial value.
					if (level)					{ slider.setValue((long)Math.Round(light.Invoke().level * 100)); }
					else if (light.Invoke().isOn) { slider.setValue(100); }
					}
				else
					{
					toggle.onConsole			= console;
					toggle.onException			+= exception;
					toggle.onValueChanged		+= (s) => { device.commandArrived(owner); owner.Integrator.sendProperty(light.Invoke().setState(s)); };
					toggle.setValue(light.Invoke().isOn);
					}
				}
			}
		#endregion
		#region Utility Methods
		/// <summary>
		/// Returns the value unchanged when both flags match; otherwise toCelsius alone picks the
		/// direction, e.g. 100 to Fahrenheit gives 212 and 212 to Celsius gives 100.
		/// </summary>
		public static double convertTemperature(double value, bool fromCelsius, bool toCelsius)		// SOLNOTEC Extension
			{
			if (fromCelsius == toCelsius)									{ return value; }
			if (!toCelsius)													{ return ((value * 9 / 5) + 32); }
			return (value - 32) * 5 / 9;
			}



		#endregion

		}
	}
