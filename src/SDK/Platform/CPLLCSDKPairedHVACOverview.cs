/*
 * One child listing the platform's HVAC devices: line "HVAC n" (up to the given count) shows a
 * device's name (the one set for it, else its own) with its mode and temperature. Devices are
 * listed in the order they are added, and each update of a device redraws its line.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedHVACOverview : CPLLCSDKPlatformExtension {
		readonly List<CPLLCHVACDevice> _hvacs = new List<CPLLCHVACDevice>();
		readonly Dictionary<string, string> _names = new Dictionary<string, string>();
		readonly List<SOLNOTECProperty<string>> _lines = new List<SOLNOTECProperty<string>>();

		public CPLLCSDKPairedHVACOverview(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, int lines, bool testing = false) : base(owner, device.ID) {
			Device = device;
			Base = this;
			Entity = this;
			_module = "PairedHVACOverview";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Hvac;
			nativeSettings();
			beginExtension(true);
			standardPromptsExtension();
			endExtension(ApplyConfigurationItems);
			Properties["Is Online"] = new SOLNOTECProperty<bool>(this, "Is Online");
			for (int i = 1; i <= lines; i++) {
				SOLNOTECProperty<string> line = new SOLNOTECProperty<string>(this, $"HVAC {i}");
				Properties[line.Name] = line;
				_lines.Add(line);
			}
		}

		public override string ToString() => "CPLLCSDKPairedHVACOverview-" + Device.Name;

		public override void Link() {
			_name = Device.Name;
			Update();
		}

		public override void Update() {
			setOnline(this, Device, isLicensed, toConsole, _module);
			List<CPLLCHVACDevice> hvacs;
			lock (_hvacs) { hvacs = new List<CPLLCHVACDevice>(_hvacs); }
			foreach (CPLLCHVACDevice hvac in hvacs) update(hvac);
		}

		public override void onLicenseExpired() => Update();
		public override void onIsLicensed() => Update();

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) =>
			applyPaired(Device, action, stepId, values, () => { onEnd(); Update(); });

		public void addDevice(CPLLCHVACDevice hvac) {
			lock (_hvacs) {
				if (_hvacs.Exists(h => h.ID == hvac.ID)) return;
				_hvacs.Add(hvac);
			}
			update(hvac);
		}

		public void setName(SOLNOTECBaseDevice device, string name) {
			if (device == null) return;
			lock (_hvacs) { _names[device.ID] = name ?? string.Empty; }
			update(device);
		}

		/// <summary>
		/// A device beyond the line count, or one not added, shows nowhere.
		/// </summary>
		public void update(SOLNOTECBaseDevice device) {
			CPLLCHVACDevice hvac;
			int index;
			string name;
			lock (_hvacs) {
				index = _hvacs.FindIndex(h => h.ID == device?.ID);
				if ((index < 0) || (index >= _lines.Count)) return;
				hvac = _hvacs[index];
				if (!_names.TryGetValue(hvac.ID, out name) || (name.Length == 0)) name = hvac.Name;
			}
			string temp = hvac.hasCurrentTemp ? $" {Math.Round(hvac.currentTemp, 1)}{(hvac.isCentigrade ? "C" : "F")}" : string.Empty;
			_lines[index].Value = $"{name}: {hvac.currentMode}{temp}";
		}
	}
}
