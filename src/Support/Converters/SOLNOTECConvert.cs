/*
 * Converts a value the host sends (a DriverEntityValue) into the .NET type a driver keeps it in.
 */
using System;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.Support.Converters;

public static class SOLNOTECConvert
{
	/// <summary>
	/// Text, bool, numbers and enums (by name or number) convert directly, a None value gives
	/// default(T), and any other type is changed from the value's text.
	/// </summary>
	public static T to<T>(DriverEntityValue value)
	{
		Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
		if (value.ValueType == DriverEntityValueType.None) { return default(T); }
		if (t == typeof(string)) { return (T)(object)value.AsString(); }
		if (t == typeof(bool)) { return (T)(object)value.AsBool(); }
		if (t.IsEnum) { return (T)Enum.Parse(t, value.AsString(), true); }
		if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) { return (T)Convert.ChangeType(value.AsDouble(), t, CultureInfo.InvariantCulture); }
		if (t.IsPrimitive) { return (T)Convert.ChangeType(value.AsLong(), t, CultureInfo.InvariantCulture); }
		return (T)Convert.ChangeType(value.AsString(), t, CultureInfo.InvariantCulture);
	}
}
