/*
 * An enable/disable switch for a device page. Its state is the owner property named after the
 * control, which the host can set, with Enable and Disable actions and Enabled and Disabled events
 * beside it. The state is kept as a saved value, so it outlives a new apply and a restart;
 * onValueChanged hears every change.
 */
using System;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string name, int index)
			: base(owner, name, index)							{ }

		public Action<bool>									onValueChanged;
		public bool											State				{ get; private set; } = true;

		public void establishAttributes()					{ owner.Integrator.addSaved(name, true); }
		public void retrieveAttributes()					{ State = owner.Integrator.getSaved(name, true); }
		public void establishProperties()					{ _state = property<bool>(name, setState); }
		public void establishEvents()
			{
			_enabled				= trigger($"{name}.Enabled", "Enabled");
			_disabled				= trigger($"{name}.Disabled", "Disabled");
			}
		public void establishActions()
			{
			action($"{name}.Enable", "Enable", () => setState(true));
			action($"{name}.Disable", "Disable", () => setState(false));
			}
		public void initializeUI()							{ if (_state != null) { _state.Value = State; } }

		/// <summary>
		/// A change is stored, shown, fired as an event and handed to onValueChanged.
		/// </summary>
		public void setState(bool state)
			{
			if (state == State)		{ return; }
			State					= state;
			owner.Integrator?.storeSaved(name, state, null);
			initializeUI();
			(state ? _enabled : _disabled)?.Trigger();
			onValueChanged?.Invoke(state);
			}

		private SOLNOTECProperty<bool>	_state;
		private SOLNOTECEvent			_enabled;
		private SOLNOTECEvent			_disabled;
		}
	}
