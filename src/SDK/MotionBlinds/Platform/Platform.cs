/*
 * Connects the controller's configuration to a blinds gateway. The constructor builds the token,
 * IP address and polling configuration steps and routes the gateway object's callbacks into this
 * class. When the link step applies without errors, link checks the address and key, tries a login
 * and starts a background link. The gateway then reports devices through onAdd, changes through
 * handleUpdate and the end of a pass through handleEnd. The three volatile flags are read by that
 * background work and by these callbacks.
 */
namespace SOLNOTEC.SDK.MotionBlinds.Platform
{
	using System;
	using System.Linq;
	using Crestron.DeviceDrivers.EntityModel;
	using Crestron.DeviceDrivers.SDK;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.Devices;
	using SOLNOTEC.Support;
	using SOLNOTEC.SDK.Extension;
	using SOLNOTEC.SDK.Platform;
	using SOLNOTEC.SDK.Platform.Interfaces;

	public class Platform : CPLLCSDKPlatform
	{
		/// <summary>
		/// Set once Dispose starts. onLink, onAdd and handleUpdate check it and return, so
		/// callbacks arriving during or after teardown do nothing.
		/// </summary>
		volatile bool disposing;
		/// <summary>
		/// Set when the gateway rejects the key or refuses the link. While it is true, link does
		/// not skip a retry with unchanged settings.
		/// </summary>
		volatile bool refused;
		/// <summary>
		/// True when the last login got no answer. In that case handleEnd only finishes linking
		/// once at least one blind has been found.
		/// </summary>
		volatile bool loginUnanswered;
		readonly SOLNOTECMotionBlinds motion = new SOLNOTECMotionBlinds();

		static SOLNOTECBaseDevice gateway = new SOLNOTECBaseDevice {Name = "Motion Blinds Gateway", URL = "www.MotionBlinds.com"};

		public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
			: base(args, resources, gateway, CPLLCSDKPlatformStrings.moduleName, CPLLCSDKPlatformStrings.linkIPAddress) {
			try {
				createSteps();
				hookEvents();
			}
			catch (Exception e) {
				onException(CPLLCSDKPlatformStrings.exCreate, e);
			}
		}

		public override void Dispose() {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.dispose);

			// Raised before the base and gateway teardown so that callbacks fired during Dispose
			// are ignored.
			disposing = true;

			base.Dispose();

			motion.Dispose();
		}

		protected override void handleDebug() {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.handleDebug);
			
			base.handleDebug();
			
			// Hands the console over again after base.handleDebug so that the gateway object logs
			// to the current onConsole.
			motion.setConsole(onConsole);
		}

		void createSteps() {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.createSteps);

			beginPlatform(true);

			Integrator.addString(CPLLCSDKPlatformStrings.addToken, CPLLCSDKPlatformStrings.desToken, CPLLCSDKPlatformStrings.promptToken, string.Empty, true, false);
			Integrator.errorsOn(CPLLCSDKPlatformStrings.eonInvalidToken, new string[] { CPLLCSDKPlatformStrings.addToken });
			Integrator.addString(CPLLCSDKPlatformStrings.addIP, CPLLCSDKPlatformStrings.desIP, CPLLCSDKPlatformStrings.promptIP, string.Empty, false, false);
			Integrator.errorsOn(CPLLCSDKPlatformStrings.eonInvalidIPAddress, new string[] { CPLLCSDKPlatformStrings.addIP });
			Integrator.addPolling(300, 30, 3600, false, CPLLCSDKPlatformStrings.hsmPolling, CPLLCSDKPlatformStrings.hsdPolling, null);

			endPlatform();
		}

		void hookEvents() {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.hookEvents);

			motion.onException = onException;
			motion.onError = onError;
			motion.onRefused = onRefused;
			motion.onAdd = onAdd;
			motion.onUpdate = handleUpdate;
			motion.onEnd = handleEnd;
			motion.setConsole(onConsole);
		}

		protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values) {
			onConsole?.Invoke(string.Format(CPLLCSDKExtensionStrings.gacFormat014, CPLLCSDKPlatformStrings.moduleName, action, stepId));
			try {
				// The program step returns null at once, skipping both base processing and the
				// link attempt.
				if (stepId == CPLLCSDKPlatformStrings.program) { return null; }

				base.ApplyConfigurationItems(action, stepId, values);

				// Linking starts only on the link step, and only when HandledInvalids is empty after base
				// processing.
				if (isLinkStep(action, stepId) && HandledInvalids.Count == 0) {
					link();
				}
			}
			catch (Exception e) {
				onException(CPLLCSDKPlatformStrings.exApply, e);
			}
			return handleApplyConfigurationItemsReturn();
		}

		void link() {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.logLinker);

			string addresses = (Integrator.getString(CPLLCSDKPlatformStrings.addIP) ?? string.Empty).Trim();
			string key = (Integrator.getString(CPLLCSDKPlatformStrings.addToken) ?? string.Empty).Trim();
			int polling = Integrator.getPollingSeconds();
			if (SOLNOTECUdp.addressList(addresses).Any(ip => { return ip == null; })) {
				invalidIPAddress();
				return;
			}
			if (!MotionProtocol.isKey(key)) {
				invalidToken();
				return;
			}
			string linking = string.Format(CPLLCSDKPlatformStrings.format001, addresses, key, polling);
			// If IP, key and polling match linkedKey, nothing has changed and link stops, unless
			// an earlier rejection set refused.
			if (linking == linkedKey && !refused) {
				return;
			}
			bool? online = motion.checkLogin(addresses, key);
			onConsole?.Invoke(string.Format(CPLLCSDKPlatformStrings.format002, CPLLCSDKPlatformStrings.moduleName, online));
			// checkLogin has three outcomes: false means the key was rejected and linking stops
			// here, null means no answer, and true means success. Both null and true start the
			// background link. No answer also reports a problem on the IP field and schedules link
			// to run again.
			if (online.HasValue && !online.Value) {
				refused = true;
				invalidToken();
				return;
			}
			refused = false;
			loginUnanswered = !online.HasValue;
			linkInBackground(linking, () => { onLink(addresses, key, polling); });
			if (!online.HasValue) {
				noAnswer(CPLLCSDKPlatformStrings.addIP, CPLLCSDKPlatformStrings.gacFormat038);
				linkAgain(() => { link(); });
			}
		}

		void onLink(string ip, string key, int polling) {
			onConsole?.Invoke(string.Format(CPLLCSDKPlatformStrings.format003, CPLLCSDKPlatformStrings.moduleName, ip, polling));

			try {
				if (disposing) { return; }

				motion.pollingSeconds = polling;
				motion.Link(ip, key);
			}
			catch (Exception e) {
				onException(CPLLCSDKPlatformStrings.gacFormat043, e);
			}
		}

		void handleEnd() {
			onConsole?.Invoke(string.Format(CPLLCSDKPlatformStrings.format005, CPLLCSDKPlatformStrings.moduleName, loginUnanswered));

			try {
				// A link that began without an answer counts as done only once a blind has
				// arrived. onEnd runs in every case.
				if ((!loginUnanswered) || (motion.blinds.Count > 0)) {
					loginUnanswered = false;
					linkDone();
				}
				onEnd();
			}
			catch (Exception e) {
				onException(CPLLCSDKPlatformStrings.gacFormat044, e);
			}
		}

		void onAdd(SOLNOTECBaseDevice device) {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.gacFormat030 + device.ID + CPLLCSDKPlatformStrings.gacFormat061 + device.Name);

			try {
				if (disposing) { return; }

				// Only MotionBlind devices become shades, and each passes on whether the blind
				// reports a position. Other devices, and any that filterPairedDevice rejects, are
				// dropped.
				if (filterPairedDevice(device)) { return; }

				IPlatformExtension extension = null;
				MotionBlind blind = device as MotionBlind;
				if (blind != null) {
					extension = new CPLLCSDKPairedShade(this, blind, SOLNOTECDevelopmentMode, true, blind.hasPosition);
				}

				if (extension == null) { return; }
				
				establishPairedDevice(extension, device, extension.UxCategory);
			}
			catch (Exception e) {
				onException(CPLLCSDKPlatformStrings.gacFormat032, e);
			}
		}

		/// <summary>
		/// Blinds are rebuilt as onAdd pairs them, as native shades.
		/// </summary>
		protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) {
			MotionBlind blind = device as MotionBlind;
			return (blind != null) ? new CPLLCSDKPairedShade(this, blind, SOLNOTECDevelopmentMode, true, blind.hasPosition) : base.pairAgain(old, device);
		}

		void handleUpdate(SOLNOTECBaseDevice device) {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.gacFormat005 + device.ID);

			try {
				if (disposing) { return; }

				onUpdate(device);
			}
			catch (Exception e) {
				onException(CPLLCSDKPlatformStrings.gacFormat033, e);
			}
		}

		void onRefused() {
			onConsole?.Invoke(CPLLCSDKPlatformStrings.logRefused);

			refused = true;
		}
	}
}
