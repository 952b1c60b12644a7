/*
 * The driver's configuration IO (its Integrator): declares setup steps and items in the
 * definition of the controller args and keeps every item in the attribute dictionary it was given,
 * under the item's id. It reads applied values back (an item never applied reads as its default),
 * records item errors, keeps saved values and pushes live values to the configuration controller.
 * Saved values live in a small JSON file in the args' data directory, or without one in memory for
 * the life of the process, under the controller id; while an apply holds them, writes wait for the
 * release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Definitions;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK
	{
	public class CPLLCIO
		{
		// Item ids the framework reads back
		public const string ioHost				= "IP Address";
		public const string ioPort				= "Port";
		public const string ioUsername			= "Username";
		public const string ioPassword			= "Password";
		public const string ioSerial			= "Serial";
		public const string ioLearnMore			= "Learn More";
		public const string ioTempScale			= "Temperature Scale";
		public const string ioPollingInterval	= "Polling Interval";
		public const string ioPollingEnabled	= "Polling Enabled";

		/// <summary>
		/// Icon names of the host that icon items offer once addCrestronIcons has run.
		/// </summary>
		private static readonly string[] Icons		= { "icAlertRegular", "icGears", "icGearOn", "icShadesOpen", "icShadesClosed", "icBlindsOpen", "icBlindsClosed", "icDrapesOpen", "icDrapesClosed", "icGarageOpen", "icGarageClosed", "icLockOpen", "icLockClosed", "icPower", "icLightOn", "icLightOff" };

		/// <summary>
		/// Saved values of controllers without a data directory, by controller id.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, string>> Memory = new Dictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// One item: its definition (null for an item kept only for the driver), its default and the
		/// value of the last apply that carried it.
		/// </summary>
		private sealed class Item : ICPLLCAttribute
			{
			public ConfigurationItem		Config;
			public DriverEntityValue?		Default;
			public DriverEntityValue?		Value;
			public bool						Received;
			public bool						Changed			{ get; set; }
			public DriverEntityValue?		Current			{ get { return Value ?? Config?.Default ?? Default; } }
			}

		public CPLLCIO(Dictionary<string, ICPLLCAttribute> attributes, DataDrivenConfigurationControllerArgs args)
			{
			_attributes				= attributes;
			Args					= args;
			}

		/// <summary>
		/// For a device model: the controller id is the device's id, and the steps are titled with
		/// its model.
		/// </summary>
		public CPLLCIO(Dictionary<string, ICPLLCAttribute> attributes, string model, string id, IComponentLogger logger)
			: this(attributes, DataDrivenConfigurationControllerArgs.FromResources(null, new DriverImplementationResources(logger, null), id))
			{
			_model					= model;
			}

		public DataDrivenConfigurationControllerArgs	Args						{ get; }
		public DataDrivenConfigurationController		ConfigurationController		{ get; set; }
		public Action<string>							onConsole;
		public Action<string, Exception>				onException;

		/// <summary>
		/// Testing (development) mode of the process: the setting SOLNOTEC_TESTING is true.
		/// </summary>
		public static bool isTesting()
			{ return new DriverEntityValue(Environment.GetEnvironmentVariable("SOLNOTEC_TESTING") ?? string.Empty).AsBool(); }

		#region Steps and items
		/// <summary>
		/// Items added from now on belong to this step.
		/// </summary>
		public void addStep(string id)
			{
			onConsole?.Invoke($"     <CPLLCIO> addStep : {id}");
			Args.Definition.Steps.RemoveAll(s => s.Id == id);
			Args.Definition.Steps.Add(new ConfigurationStep { Id = id, Title = string.IsNullOrEmpty(_model) ? id : $"{_model} {id}" });
			_step					= id;
			}

		/// <summary>
		/// Declares an item in the current step, replacing any item of the same id.
		/// </summary>
		private ConfigurationItem add(string id, ConfigurationItemKind kind, string label, string prompt, object value, bool required = false)
			{
			ConfigurationItem		item	= new ConfigurationItem { Id = id, StepId = _step, Kind = kind, Label = label, Prompt = prompt, Required = required, Default = (value == null) ? (DriverEntityValue?)null : DriverEntityValue.From(value) };
			lock (_lock)
				{
				Args.Definition.Items.RemoveAll(i => i.Id == id);
				Args.Definition.Items.Add(item);
				_attributes[id]		= new Item { Config = item };
				}
			return item;
			}

		/// <summary>
		/// Keeps a value the host is not asked for, unless the item already exists.
		/// </summary>
		private void keep(string id, object value)
			{
			lock (_lock)			{ if (!_attributes.ContainsKey(id)) { _attributes[id] = new Item { Default = DriverEntityValue.From(value) }; } }
			}

		public void addString(string id, string label, string prompt, string value, bool required, bool secret)
			{ add(id, ConfigurationItemKind.String, label, prompt, value, required).Secret = secret; }

		public void addNumber(string id, string label, string prompt, long value, long minimum, long maximum, bool required, bool readOnly)
			{
			ConfigurationItem		item	= add(id, ConfigurationItemKind.Number, label, prompt, Math.Min(Math.Max(value, minimum), maximum), required);
			item.Minimum			= minimum;
			item.Maximum			= maximum;
			item.ReadOnly			= readOnly;
			}

		public void addList(string id, string label, string prompt, string value, string[] options, bool required)
			{ add(id, ConfigurationItemKind.List, label, prompt, value, required).Options = (options ?? new string[0]).ToList(); }

		private void addBool(string id, string label, string prompt, bool value)
			{ add(id, ConfigurationItemKind.Boolean, label, prompt, value); }

		public void addDisplay(string id, string title, string category, string value)
			{ add(id, ConfigurationItemKind.Display, title, category, value).ReadOnly = true; }

		/// <summary>
		/// The "Learn More" link to the device's or maker's page.
		/// </summary>
		public void addLM(string url)
			{ add(ioLearnMore, ConfigurationItemKind.Link, ioLearnMore, string.Empty, url ?? string.Empty).ReadOnly = true; }

		/// <summary>
		/// A value the driver keeps between runs (see storeSaved); its item is not shown.
		/// </summary>
		public void addSaved<T>(string id, T value)
			{ add(id, ConfigurationItemKind.Saved, id, string.Empty, value); }

		public void establishIP(string host, int port)
			{
			addStep("Connection");
			add(ioHost, ConfigurationItemKind.String, ioHost, "Address of the device", host, true);
			addNumber(ioPort, ioPort, "TCP port of the device", port, 1, 65535, true, false);
			}

		public void establishIPPassword(string host, int port, string password, bool required)
			{
			establishIP(host, port);
			addString(ioPassword, ioPassword, "Password of the device", password, required, true);
			}

		public void establishIP(string host, int port, string username, string password, bool required)
			{
			establishIP(host, port);
			addString(ioUsername, ioUsername, "User name on the device", username, required, false);
			addString(ioPassword, ioPassword, "Password of the device", password, required, true);
			}

		/// <summary>
		/// The serial line is fixed by the driver, so its settings are only shown; the host picks
		/// the channel in the step the platform's isSerialStep names.
		/// </summary>
		public void establishSerial(long baud, long dataBits, long stopBits, string parity)
			{
			addStep(ap.mt(972396395));
			addDisplay(ioSerial, "Serial line", ioSerial, $"{baud} baud, {dataBits} data bits, {stopBits} stop bits, {parity}");
			addString(ap.mt(972396412), "Channel", "Serial channel", string.Empty, false, false);
			}

		public void addPolling(SOLNOTECBaseDevice device)						{ addPolling(device, device.pollingMin); }
		public void addPolling(SOLNOTECBaseDevice device, int value)
			{ addPolling(value, device.pollingMin, device.pollingMax, true, ioPollingInterval, "Seconds between polls of the device", null); }

		/// <summary>
		/// The polling interval in seconds within [max(1, minimum), max(minimum, maximum)], with a
		/// "Polling Enabled" switch when canDisable; stepId places it in another step than the
		/// current one.
		/// </summary>
		public void addPolling(int value, int minimum, int maximum, bool canDisable, string label, string description, string stepId)
			{
			string					step	= _step;
			if (stepId != null)		{ _step = stepId; }
			int						min		= Math.Max(1, minimum);
			addNumber(ioPollingInterval, label, description, value, min, Math.Max(min, maximum), false, false);
			if (canDisable)			{ addBool(ioPollingEnabled, ioPollingEnabled, "Poll the device", true); }
			_step					= step;
			}

		public void addTempScale()
			{ addList(ioTempScale, ioTempScale, "Units the readings are shown in", "Device", new[] { "Device", "Celsius", "Fahrenheit" }, false); }

		public void addScreen(bool home, bool room)
			{
			addBool("Navigation Home", "Show on Home", "Show the device on the home screen", home);
			addBool("Navigation Room", "Show in Room", "Show the device in its room", room);
			}

		public void addClick(bool value)			{ addBool("Navigation Click", "Open on Click", "A click on the tile opens the device page", value); }
		public void addTileOnly(bool value)			{ addBool("Tile Only", "Tile Only", "Show only the tile, without a device page", value); }
		public void addFeedback()					{ addBool("Use Only Feedback", "Only Feedback", "Show the state the device reports, not the commands sent", false); }
		public void addAsLight(bool value)			{ addBool("Dynamic", "Use as Light", "Show the outlet as a light", value); }
		public void addDisconnectMonitor(bool value)	{ addBool("disconnectMonitor", "Ignore Presence", "The switch no longer follows presence", value); }

		/// <summary>
		/// Closing by itself: "Use Auto" (its default taken from the text, e.g. "true") and the delay
		/// in "Units".
		/// </summary>
		public void addAuto(string value)
			{
			addBool("Use Auto", "Close Automatically", "Close again after a delay", new DriverEntityValue(value ?? string.Empty).AsBool());
			addNumber("Units", "Close After", "Delay before closing again", 0, 0, 3600, false, false);
			}

		/// <summary>
		/// Whether the device has a stop; shown to the host only when show is set.
		/// </summary>
		public void addStop(bool value, bool show)
			{
			if (show)				{ addBool("Has Stop", "Has Stop", "The device can be stopped while moving", value); }
			else					{ keep("Has Stop", value); }
			}

		/// <summary>
		/// A PIN guarding the device page and how long an entry stays unlocked, in minutes; force
		/// makes the PIN required.
		/// </summary>
		public void addPinCode(bool force)
			{
			add("PIN Code", ConfigurationItemKind.String, "PIN Code", "PIN asked for before the device can be used", string.Empty, force).Secret = true;
			addNumber("PIN Expire", "PIN Expires", "Minutes an entered PIN stays valid", 5, 0, 1440, false, false);
			}

		/// <summary>
		/// The UI items a driver did not prompt for are kept with these defaults.
		/// </summary>
		public void addMissingUI(bool home, bool room, bool click, bool feedback, bool tileOnly)
			{
			keep("Navigation Home", home);
			keep("Navigation Room", room);
			keep("Navigation Click", click);
			keep("Use Only Feedback", feedback);
			keep("Tile Only", tileOnly);
			}

		public void addShadeTransition(int seconds)
			{ addNumber("Shade Transition", "Travel Time", "Seconds to open or close fully", seconds, 0, 600, false, false); }

		public void addTransition(int open, int close)
			{
			addNumber("Transition Open", "Open Time", "Seconds to open fully", open, 0, 600, false, false);
			addNumber("Transition Close", "Close Time", "Seconds to close fully", close, 0, 600, false, false);
			}

		public void addDrapeType(string value)
			{ addList("Cover Type", "Cover Type", "Kind of cover", value, new[] { value, "shades", "blinds", "drapes", "awning", "screen" }.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray(), false); }

		public void addControlsTitle(string title)	{ addDisplay("Controls", title, "Controls", title); }

		public void addControlsClose(string icon, string text, string ui, string feedback)	{ addControls("Close", icon, text, ui, feedback); }
		public void addControlsOpen(string icon, string text, string ui, string feedback)	{ addControls("Open", icon, text, ui, feedback); }

		/// <summary>
		/// A button's icon, text and feedback text items, e.g. "UI Icon Open" for the open button.
		/// </summary>
		private void addControls(string button, string icon, string text, string ui, string feedback)
			{
			addString($"UI Icon {button}", $"{text} Icon", "Icon of the button", icon, false, false);
			addString($"UI Text {button}", $"{text} Text", "Text of the button", ui, false, false);
			addString($"UI Text {button} Feedback", $"{text} Feedback", "Text when the device reports it", feedback, false, false);
			}

		/// <summary>
		/// Icon items become choices among the host's icons.
		/// </summary>
		public void addCrestronIcons()
			{
			foreach (ConfigurationItem item in Args.Definition.Items.Where(i => i.Id.StartsWith("UI Icon")))
				{
				item.Kind			= ConfigurationItemKind.List;
				item.Options		= Icons.Union(new[] { item.Default?.AsString() }.Where(s => !string.IsNullOrEmpty(s))).ToList();
				}
			}

		/// <summary>
		/// Completes declared items before the host sees them: a label and a default of the item's
		/// kind where none was given.
		/// </summary>
		public static void fillIn(IEnumerable<ConfigurationItem> items)
			{
			foreach (ConfigurationItem item in items)
				{
				if (string.IsNullOrEmpty(item.Label))		{ item.Label = item.Id; }
				if (item.Default.HasValue)					{ continue; }
				switch (item.Kind)
					{
					case ConfigurationItemKind.Boolean:		item.Default = new DriverEntityValue(false); break;
					case ConfigurationItemKind.Number:		item.Default = new DriverEntityValue((long)(item.Minimum ?? 0)); break;
					case ConfigurationItemKind.List:		item.Default = new DriverEntityValue(item.Options.FirstOrDefault() ?? string.Empty); break;
					case ConfigurationItemKind.Saved:		break;
					default:								item.Default = new DriverEntityValue(string.Empty); break;
					}
				}
			}
		#endregion

		#region Applied values
		/// <summary>
		/// Takes an apply's values; a null value sets the item back to its default. Saved items
		/// keep their stored values.
		/// </summary>
		public void Update(IDictionary<string, DriverEntityValue?> values)
			{
			lock (_lock)
				{
				foreach (Item item in _attributes.Values.OfType<Item>())	{ item.Received = false; item.Changed = false; }
				foreach (KeyValuePair<string, DriverEntityValue?> v in values ?? new Dictionary<string, DriverEntityValue?>())
					{
					Item			item	= find(v.Key);
					if ((item == null) || (item.Config?.Kind == ConfigurationItemKind.Saved))		{ continue; }
					string			before	= item.Current?.ToString();
					item.Value				= v.Value;
					item.Received			= true;
					item.Changed			= before != item.Current?.ToString();
					}
				}
			onConsole?.Invoke($"     <CPLLCIO> Update : {values?.Count}");
			}

		private Item find(string id)
			{
			ICPLLCAttribute			a;
			lock (_lock)			{ return ((id != null) && _attributes.TryGetValue(id, out a)) ? a as Item : null; }
			}

		private DriverEntityValue? current(string id)						{ lock (_lock) { return find(id)?.Current; } }

		/// <summary>
		/// Null for an unknown item.
		/// </summary>
		public string getString(string id)									{ return current(id)?.AsString(); }
		public bool getBool(string id)										{ return current(id)?.AsBool() ?? false; }
		public long getLong(string id)										{ return current(id)?.AsLong() ?? 0; }
		/// <summary>
		/// Whether the last apply carried the item.
		/// </summary>
		public bool wasReceived(string id)									{ lock (_lock) { return find(id)?.Received ?? false; } }

		/// <summary>
		/// The polling interval within its item's limits, or 0 without the item or with polling
		/// switched off.
		/// </summary>
		public int getPollingSeconds()
			{
			ConfigurationItem		item	= find(ioPollingInterval)?.Config;
			if (item == null)											{ return 0; }
			if ((find(ioPollingEnabled) != null) && !getBool(ioPollingEnabled))		{ return 0; }
			return (int)Math.Min(Math.Max(getLong(ioPollingInterval), item.Minimum ?? 1), item.Maximum ?? int.MaxValue);
			}
		#endregion

		#region Errors
		/// <summary>
		/// The items an error (named as the static recorder, e.g. "invalidToken") is shown on.
		/// </summary>
		public void errorsOn(string error, string[] items)					{ lock (_lock) { _errorItems[error] = items; } }

		public static void invalidIPAddress(Dictionary<string, string> errors, CPLLCIO io)			{ record(errors, io, nameof(invalidIPAddress), "Enter a valid IP address", ioHost); }
		public static void invalidToken(Dictionary<string, string> errors, CPLLCIO io)				{ record(errors, io, nameof(invalidToken), "The key is not valid"); }
		public static void invalidURL(Dictionary<string, string> errors, CPLLCIO io)				{ record(errors, io, nameof(invalidURL), "The address does not lead to the device", ioHost); }
		public static void invalidUsernamePassword(Dictionary<string, string> errors, CPLLCIO io)	{ record(errors, io, nameof(invalidUsernamePassword), "The username or password is not valid", ioUsername, ioPassword); }

		/// <summary>
		/// Writes the message on the items registered for the error, else on those of the usual
		/// items that exist, else under the error's own name.
		/// </summary>
		private static void record(Dictionary<string, string> errors, CPLLCIO io, string error, string message, params string[] usual)
			{
			string[]				items	= null;
			if (io != null)			{ lock (io._lock) { if (!io._errorItems.TryGetValue(error, out items)) { items = usual.Where(i => io.find(i) != null).ToArray(); } } }
			if ((items == null) || (items.Length == 0))					{ items = new[] { error }; }
			foreach (string item in items)								{ errors[item] = message; }
			io?.onConsole?.Invoke($"     <CPLLCIO> {error} : {string.Join(", ", items)}");
			}
		#endregion

		#region Saved values
		public bool isHolding												{ get { lock (_lock) { return _holding; } } }

		/// <summary>
		/// Writes of saved values wait until releaseSaved.
		/// </summary>
		public void holdSaved()												{ lock (_lock) { _holding = true; } }

		/// <summary>
		/// Ends a hold: waiting writes are stored.
		/// </summary>
		public void releaseSaved()
			{
			List<Action>			stored;
			lock (_lock)
				{
				_holding				= false;
				if (_pending.Count > 0)	{ write(_pending); }
				_pending.Clear();
				if (_stopLater)			{ _stopped = true; }
				stored					= _stored.ToList();
				_stored.Clear();
				}
			foreach (Action a in stored)									{ a?.Invoke(); }
			}

		/// <summary>
		/// No value is stored after the hold in progress (or at once without one).
		/// </summary>
		public void stopSavedLater()										{ lock (_lock) { _stopLater = true; _stopped = !_holding; } }

		/// <summary>
		/// Stores a value under id; stored calls back once it is written.
		/// </summary>
		public void storeSaved<T>(string id, T value, Action stored)
			{
			lock (_lock)
				{
				if (_stopped)			{ return; }
				_pending[id]			= JsonConvert.SerializeObject(value);
				if (_holding)			{ _stored.Add(stored); return; }
				write(_pending);
				_pending.Clear();
				}
			stored?.Invoke();
			}

		/// <summary>
		/// The stored (or waiting) value of id, else fallback.
		/// </summary>
		public T getSaved<T>(string id, T fallback)
			{
			string					json;
			lock (_lock)			{ if (!_pending.TryGetValue(id, out json) && !load().TryGetValue(id, out json)) { return fallback; } }
			try														{ return JsonConvert.DeserializeObject<T>(json); }
			catch (JsonException ex)								{ onException?.Invoke($"getSaved {id}", ex); return fallback; }
			}

		private string savedFile
			{
			get
				{
				if (string.IsNullOrEmpty(Args?.DataDirectory))		{ return null; }
				string				name	= string.Concat((Args.ControllerId ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
				return Path.Combine(Args.DataDirectory, name + ".saved.json");
				}
			}

		private Dictionary<string, string> load()
			{
			string					file	= savedFile;
			if (file == null)		{ lock (Memory) { return Memory.TryGetValue(Args?.ControllerId ?? string.Empty, out Dictionary<string, string> m) ? new Dictionary<string, string>(m) : new Dictionary<string, string>(); } }
			return File.Exists(file) ? (JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>()) : new Dictionary<string, string>();
			}

		private void write(Dictionary<string, string> values)
			{
			Dictionary<string, string>	all		= load();
			foreach (KeyValuePair<string, string> v in values)		{ all[v.Key] = v.Value; }
			string					file	= savedFile;
			if (file == null)		{ lock (Memory) { Memory[Args?.ControllerId ?? string.Empty] = all; } return; }
			Directory.CreateDirectory(Args.DataDirectory);
			File.WriteAllText(file, JsonConvert.SerializeObject(all, Formatting.Indented));
			}
		#endregion

		#region Live values
		/// <summary>
		/// Shows text live on an item, e.g. a display line; the value is also kept for resendLive.
		/// </summary>
		public void setLive(string id, string text)
			{
			lock (_lock)			{ _live[id] = text ?? string.Empty; }
			ConfigurationController?.SetLiveValue(id, new DriverEntityValue(text ?? string.Empty));
			}

		public void resendLive()
			{
			List<KeyValuePair<string, string>>	live;
			lock (_lock)			{ live = _live.ToList(); }
			foreach (KeyValuePair<string, string> v in live)		{ ConfigurationController?.SetLiveValue(v.Key, new DriverEntityValue(v.Value)); }
			}

		/// <summary>
		/// Shows a device part's new state live: the pair is (item id, text).
		/// </summary>
		public void sendProperty(KeyValuePair<string, string> live)		{ setLive(live.Key, live.Value); }
		#endregion

		private readonly object								_lock			= new object();
		private readonly Dictionary<string, ICPLLCAttribute>	_attributes;
		private readonly Dictionary<string, string[]>		_errorItems		= new Dictionary<string, string[]>();
		private readonly Dictionary<string, string>			_live			= new Dictionary<string, string>();
		private readonly Dictionary<string, string>			_pending		= new Dictionary<string, string>();
		private readonly List<Action>						_stored			= new List<Action>();
		private readonly string								_model;
		private string										_step;
		private bool										_holding;
		private bool										_stopLater;
		private bool										_stopped;
		}
	}
