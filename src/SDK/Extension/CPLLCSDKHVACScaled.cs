/*
 * Presents an HVAC device in the temperature unit the user chose by keeping its own copy of the
 * device's state converted to that unit. The constructor copies identity and mode lists, then
 * refresh pulls every status field and converts temperatures and setpoint ranges into shown units,
 * snapped to 0.5 when shown in Celsius and to 1 otherwise. Setpoint commands go the other way:
 * they are converted back, snapped to the device's step and clamped to its range before being
 * passed on. Mode, fan, swing and other commands pass through unchanged, and the copy only changes
 * when refresh runs.
 */
namespace SOLNOTEC.SDK.Extension
{
	using System;
	using SOLNOTEC.BaseClass;

	public class CPLLCSDKHVACScaled : CPLLCHVACDevice
	{
		CPLLCHVACDevice hvac;
		ICPLLCOwner owner;

		public CPLLCSDKHVACScaled(ICPLLCOwner owner, CPLLCHVACDevice device, bool celsius)
		{
			// Device and isCentigrade must both be set before refresh, because every conversion it
			// makes reads Device.isCentigrade and this shown unit.
			setOwner(owner);

			setDevice(device);
			isCentigrade = celsius;
			ID = device.ID;
			Name = device.Name;
			Manufacturer = device.Manufacturer;
			Model = device.Model;
			modes = device.modes;
			fanModes = device.fanModes;
			swingModes = device.swingModes;
			smartModes = device.smartModes;

			refresh();
		}

		public CPLLCHVACDevice Device { get { return hvac; } }

		void setDevice (CPLLCHVACDevice value)
		{
			hvac = value;
		}

		ICPLLCOwner getOwner()
		{
			return owner;
		}

		void setOwner(ICPLLCOwner value)
		{
			owner = value;
		}

		Action<string> onDebug()
		{
			// With no owner, or with an owner in testing mode, debug text goes to onConsole.
			// Otherwise null is returned and the ?.Invoke callers skip the whole call, including
			// building the message.
			if (getOwner()?.isTesting ?? true) { return onConsole; } else { return null; }
		}

		double setpointIncrement() {
			return isCentigrade ? 0.5 : 1;
		}

		public void refresh() {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat030, Name, Device));

			isOn = Device.isOn;
			isAvailable = Device.isAvailable;
			isInitialized = Device.isInitialized;
			hasThermostat = Device.hasThermostat;
			hasSync = Device.hasSync;
			hasCurrentTemp = Device.hasCurrentTemp;
			hasHumidity = Device.hasHumidity;
			useSingleSetPoint = Device.useSingleSetPoint;
			humidity = Device.humidity;
			hasSlab = Device.hasSlab;
			hasSlabSwitch = Device.hasSlabSwitch;
			slabOn = Device.slabOn;
			hasFloorTemp = Device.hasFloorTemp;

			floorTemp = Math.Round(toShown(Device.floorTemp), 1);
			fanSpeed = Device.fanSpeed;
			currentMode = Device.currentMode;
			currentFanMode = Device.currentFanMode;
			currentSwing = Device.currentSwing;
			currentSmart = Device.currentSmart;
			currentTemp = Math.Round(toShown(Device.currentTemp), 1);
			heat = copyRange(Device.heat);
			cool = copyRange(Device.cool);
			auto = copyRange(Device.auto);
			slab = copyRange(Device.slab);
			// The auto setpoint stays in its own shown range, where copyRange has put it, even
			// where that range goes beyond the heat range.
			auto.value = Math.Min(Math.Max(auto.value, auto.min), auto.max);
		}

		public double toShown(double value) {
			return CPLLCSDKExtensionBase.convertTemperature(value, Device.isCentigrade, isCentigrade);
		}

		public double toDevice(double value) {
			return CPLLCSDKExtensionBase.convertTemperature(value, isCentigrade, Device.isCentigrade);
		}

		public double toDevice(double value, SOLNOTECRange range) {
			// value is in shown units and range is in device units. When the range has no positive
			// step, the step is 0.5 for a Celsius device and 1 otherwise. The converted value is
			// snapped to that step and then clamped, so 71.6 with step 1 and range 60 to 80 gives
			// 72.
			double scale = range.step > 0 ? range.step : (Device.isCentigrade ? 0.5 : 1);
			return Math.Min(Math.Max(checkStep(toDevice(value), scale), range.min), range.max);
		}

		public double toShownSetpoint(double value) {
			return checkStep(toShown(value), setpointIncrement());
		}

		public double toShownSetpoint(double value, SOLNOTECRange range) {
			double input = toShownSetpoint(value);
			// A null range returns only the snapped value. Otherwise copyRange first converts the
			// device-unit range so the clamp compares shown units.
			if (range == null) { return input; }
			SOLNOTECRange shown = copyRange(range);
			return Math.Min(Math.Max(input, shown.min), shown.max);
		}

		SOLNOTECRange copyRange(SOLNOTECRange from) {
			// The minimum rounds up and the maximum rounds down to whole increments, so both stay
			// inside the device limits. The 0.000001 margin stops values already on a step from
			// moving because of floating-point noise. For example, a shown minimum of 16.3 with
			// increment 0.5 gives 32.6, which rounds up to 33, so 16.5; max is then kept at or
			// above min.
			double cmin = Math.Ceiling(toShown(from.min) / setpointIncrement() - 0.000001) * setpointIncrement();
			double cmax =	Math.Floor(toShown(from.max) / setpointIncrement() + 0.000001) * setpointIncrement();
			cmax = Math.Max(cmin, cmax);
			double cvalue = Math.Min(Math.Max(toShownSetpoint(from.value), cmin), cmax);
			return new SOLNOTECRange {min = cmin, max = cmax, step = setpointIncrement(), value = cvalue};
		}

		static double checkStep(double input, double scale) {
			// Rounds to the nearest multiple of scale, with halves going away from zero, then to
			// two decimals to drop floating-point residue. For example, 21.75 with scale 0.5 gives
			// 43.5, which rounds to 44, so 22.
			return Math.Round(Math.Round(input / scale, MidpointRounding.AwayFromZero) * scale, 2);
		}

		public override void sendModeCommand(string mode) {
			onDebug()?.Invoke("CPLLCSDKHVACScaled(" + Name + ") sendModeCommand() mode = " + mode);

			Device.sendModeCommand(mode);
		}

		public override void sendFanCommand(string command) {
			onDebug()?.Invoke("CPLLCSDKHVACScaled(" + Name + ") sendFanCommand() command = " + command);

			Device.sendFanCommand(command);
		}

		public override void sendSwingCommand(string command) {
			onDebug()?.Invoke("CPLLCSDKHVACScaled(" + Name + ") sendSwingCommand() command = " + command);

			Device.sendSwingCommand(command);
		}

		public override void sendSmartCommand(string command) {
			onDebug()?.Invoke("CPLLCSDKHVACScaled(" + Name + ") sendSmartCommand() command = " + command);

			Device.sendSmartCommand(command);
		}

		public override void setHeatTemp(double temp) {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat061, Name, temp));

			// temp arrives in shown units and is converted against the device's own heat range,
			// which is still in device units.
			Device.setHeatTemp(toDevice(temp, Device.heat));
		}

		public override void setCoolTemp(double temp) {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat060, Name, temp));

			Device.setCoolTemp(toDevice(temp, Device.cool));
		}

		public override void setAutoTemp(double temp) {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat062, Name, temp));

			Device.setAutoTemp(toDevice(temp, Device.auto));
		}

		public override void setSlabTemp(double temp) {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat063, Name, temp));

			Device.setSlabTemp(toDevice(temp, Device.slab));
		}

		public override void setSlabOn(bool on) {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat064, Name, on));

			Device.setSlabOn(on);
		}

		public override void setFanSpeed(int speed) {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat065, Name, speed));

			Device.setFanSpeed(speed);
		}

		public override void sync() {
			onDebug()?.Invoke(CPLLCSDKExtensionStrings.gacFormat037 + Name + CPLLCSDKExtensionStrings.gacFormat066);

			Device.sync();
		}

		public void pushHeat() {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat067, Name, heat.value));

			// Writes the locally edited shown setpoint straight into the device's range after
			// conversion, instead of calling setHeatTemp.
			Device.heat.value = toDevice(heat.value, Device.heat);
		}

		public void pushCool() {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat068, Name, cool.value));

			Device.cool.value = toDevice(cool.value, Device.cool);
		}

		public void pushAuto() {
			onDebug()?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat069, Name, auto.value));

			Device.auto.value = toDevice(auto.value, Device.auto);
		}

		public void pushMode() {
			onDebug()?.Invoke(CPLLCSDKExtensionStrings.gacFormat037 + Name + CPLLCSDKExtensionStrings.gacFormat070 + currentMode);

			Device.currentMode = currentMode;
		}
	}
}
