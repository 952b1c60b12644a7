/*
 * An appliance as a paired child: no page, only "Is Online", and one host event per alert the
 * appliance raises. alert(name) fires the event of that name, declaring it the first time the
 * name is seen.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension {
		public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false) : base(owner, device.ID) {
			Device = device;
			Base = this;
			Entity = this;
			_module = "PairedAppliance";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Other;
			nativeSettings();
			Settings.promptPolling = device.hasPolling;
			beginExtension(true);
			standardPromptsExtension();
			endExtension(ApplyConfigurationItems);
			Properties["Is Online"] = new SOLNOTECProperty<bool>(this, "Is Online");
		}

		public override string ToString() => "CPLLCSDKPairedAppliance-" + Device.Name;

		/// <summary>
		/// Link takes the device's name as this child's name before the first Update publishes its
		/// online state.
		/// </summary>
		public override void Link() {
			_name = Device.Name;
			Update();
		}

		public override void Update() {
			setOnline(this, Device, isLicensed, toConsole, _module);
		}

		/// <summary>
		/// License changes rerun Update, so the online state is recomputed with the new isLicensed
		/// value.
		/// </summary>
		public override void onLicenseExpired() => Update();
		public override void onIsLicensed() => Update();

		/// <summary>
		/// After the paired settings are applied, the definition is announced as changed, onEnd
		/// runs, then Update republishes online state.
		/// </summary>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) =>
			applyPaired(Device, action, stepId, values, () => { RaiseDefinitionChangedEvent(); onEnd(); Update(); });

		public void alert(string name) {
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedAppliance)}.{nameof(alert)}-{Device.Name}: {name}");
			// Only letters and digits are kept, e.g. "Door Open!" gives "Alert_DoorOpen", so names
			// differing only in spaces or punctuation share one event.
			string id = SOLNOTECEvent.id("Alert_", name);
			SOLNOTECEvent e;
			if (!Events.TryGetValue(id, out e)) {
				// Constructing with establish true stores the event in Events for later alerts;
				// the definition change tells the host the event exists.
				e = new SOLNOTECEvent(this, id, name, true) { onConsole = toConsole, onException = onException };
				RaiseDefinitionChangedEvent();
			}
			// The event fires on every alert, including the one that declared it.
			e.Trigger();
		}
	}
}
