/*
 * A slider (or, as CPLLCSDKExtensionUIToggleSwitch, an on/off switch) on the device page: its
 * value is the owner property named after the control. setValue shows the device's value; a value
 * the host sets is shown and handed to onValueChanged.
 */
using System;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUIToggleSlider<T> : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUIToggleSlider(ICPLLCOwner owner, string name, int index = 0)
			: base(owner, name, index)
			{
			_value					= property<T>(name, (v) => { _value.Value = v; onValueChanged?.Invoke(v); });
			}

		public Action<T>									onValueChanged;

		public void setValue(T value)						{ _value.Value = value; }

		private readonly SOLNOTECProperty<T>	_value;
		}

	public class CPLLCSDKExtensionUIToggleSwitch : CPLLCSDKExtensionUIToggleSlider<bool>
		{
		public CPLLCSDKExtensionUIToggleSwitch(ICPLLCOwner owner, string name, int index = 0)
			: base(owner, name, index)							{ }
		}
	}
