/*
 * A PIN guarding a device page. The PIN and how many minutes an entry stays valid are setup items
 * ("PIN Code", "PIN Expire"). While locked, the page shows a PIN entry: the host sets "PIN Entry",
 * a right PIN unlocks (event PIN.Unlocked, onPinUnLocked) until the time runs out or the host runs
 * PIN.Lock, a wrong one is refused (event PIN.Rejected). Locking again raises onPinLocked.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUIPinCode : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int index)
			: base(owner, "PIN", index)
			{
			_device					= device;
			_settings				= settings;
			}

		public Action										onPinLocked;
		public Action										onPinUnLocked;
		public bool											hasPinCode			{ get { lock (_lock) { return !string.IsNullOrEmpty(_pin); } } }
		public bool											isLocked			{ get { lock (_lock) { return hasPinCode && _locked; } } }

		public void establishAttributes()					{ owner.Integrator.addPinCode(_settings.forcePin); }
		public void retrieveAttributes()
			{
			lock (_lock)
				{
				_pin				= owner.Integrator.getString("PIN Code") ?? string.Empty;
				_expire				= owner.Integrator.getLong("PIN Expire");
				}
			}
		public void establishProperties()
			{
			property<string>("PIN Entry", enter);
			_shown					= property<bool>("PIN Locked");
			_message				= property<string>("PIN Message");
			}
		public void establishActions()						{ action("PIN.Lock", "Lock", relock); }
		public void establishEvents()
			{
			_unlocked				= trigger("PIN.Unlocked", "PIN Unlocked");
			_rejected				= trigger("PIN.Rejected", "PIN Rejected");
			}

		/// <summary>
		/// Starts locked; only in testing are entered PINs written to the console.
		/// </summary>
		public void Link(bool testing)
			{
			onConsole?.Invoke($"     <PinCode> Link : {_device?.Name} : {hasPinCode}");
			lock (_lock)			{ _testing = testing; _locked = true; }
			}

		public void initializeUI()							{ updateUI(true, true); }

		/// <summary>
		/// Shows the lock state (locked) and the prompt (message).
		/// </summary>
		public void updateUI(bool locked, bool message)
			{
			if (locked && (_shown != null))					{ _shown.Value = isLocked; }
			if (message && (_message != null))				{ _message.Value = isLocked ? "Enter the PIN" : string.Empty; }
			}

		/// <summary>
		/// The PIN entry, shown while locked; nothing without a PIN.
		/// </summary>
		public string createUI(int indent)
			{
			if (!hasPinCode)		{ return string.Empty; }
			return CPLLCSDKUIX.uiControlGroupBegin("PIN Locked", indent)
				+ CPLLCSDKUIX.uiBeginOfLine("PinEntry", indent + 3) + CPLLCSDKUIX.uiId(name + index) + CPLLCSDKUIX.uiValue("PIN Entry") + CPLLCSDKUIX.uiMessageLabel("PIN Message") + CPLLCSDKUIX.uiEndofLine(true)
				+ CPLLCSDKUIX.uiControlGroupEnd(indent);
			}

		/// <summary>
		/// Shows a page holding only the PIN entry.
		/// </summary>
		public void showPage()
			{
			if (!owner.Properties.ContainsKey("UI Device Page"))	{ return; }
			CPLLCSDKExtensionBase.showUI(owner, CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom) + CPLLCSDKUIX.uiPageBegin(name, true) + createUI(12) + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter(string.Empty), true, onConsole);
			}

		private void enter(string pin)
			{
			bool					right;
			lock (_lock)
				{
				if (!hasPinCode)	{ return; }
				if (_testing)		{ onConsole?.Invoke($"     <PinCode> enter : {pin}"); }
				right				= pin == _pin;
				if (right)
					{
					_locked			= false;
					_timer?.Dispose();
					_timer			= (_expire > 0) ? new SOLNOTECTimer(relock, _expire * 60, false, false) { onException = onException } : null;
					}
				}
			if (!right)
				{
				_message.Value		= "Wrong PIN";
				_rejected?.Trigger();
				return;
				}
			updateUI(true, true);
			_unlocked?.Trigger();
			onPinUnLocked?.Invoke();
			}

		private void relock()
			{
			lock (_lock)
				{
				_timer?.Dispose();
				_timer				= null;
				if (!hasPinCode || _locked)		{ return; }
				_locked				= true;
				}
			updateUI(true, true);
			onPinLocked?.Invoke();
			}

		public override void Dispose()
			{
			lock (_lock)			{ _timer?.Dispose(); _timer = null; }
			base.Dispose();
			}

		private readonly object						_lock			= new object();
		private readonly SOLNOTECBaseDevice			_device;
		private readonly CPLLCSDKDeviceSettings		_settings;
		private SOLNOTECProperty<bool>				_shown;
		private SOLNOTECProperty<string>			_message;
		private SOLNOTECEvent						_unlocked;
		private SOLNOTECEvent						_rejected;
		private SOLNOTECTimer						_timer;
		private string								_pin			= string.Empty;
		private long								_expire;
		private bool								_locked			= true;
		private bool								_testing;
		}
	}
