/*
 * A value the owner publishes to the host under its name. Setting Value publishes it through the
 * owner's entity when it changes; Resend publishes it again and Remove withdraws it. A property
 * given a setter also takes the host's sets: the host's set-property executor runs the command
 * registered under the property's name with the new value as argument "value".
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Support.Converters;

namespace SOLNOTEC.SDK
	{
	public class SOLNOTECProperty<T> : ICPLLCProperty
		{
		/// <summary>
		/// A null setter makes the property read-only for the host.
		/// </summary>
		public SOLNOTECProperty(ICPLLCOwner owner, string name, Action<T> setter = null)
			{
			_owner					= owner;
			Name					= name;
			if (setter != null)		{ owner.Entity?.RegisterCommand(name, new DelegateCommandInstance((id, args) => setter(SOLNOTECConvert.to<T>(args.TryGetValue("value", out DriverEntityValue v) ? v : default)))); }
			}

		public string Name									{ get; }

		/// <summary>
		/// The first value set is always published; later ones only when they differ.
		/// </summary>
		public T Value
			{
			get { lock (_lock) { return _value; } }
			set
				{
				lock (_lock)
					{
					if (_set && EqualityComparer<T>.Default.Equals(_value, value))	{ return; }
					_value			= value;
					_set			= true;
					}
				Resend();
				}
			}

		public void Resend()								{ _owner.Entity?.NotifyPropertyChanged(Name, DriverEntityValue.From(Value)); }

		public void Remove()
			{
			_owner.Entity?.UnregisterCommand(Name);
			_owner.Entity?.RemoveProperty(Name);
			}

		private readonly ICPLLCOwner	_owner;
		private readonly object			_lock				= new object();
		private T						_value;
		private bool					_set				= false;
		}
	}
