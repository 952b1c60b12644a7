/*
 * Stand-in for the host SDK's entity data (namespace Crestron.DeviceDrivers.EntityModel.Data): the typed
 * value that travels between host and driver, and the parts of a data type definition a driver
 * registers. DriverEntityValue.From converts plain .NET values: numbers, text, booleans, enums (by
 * name), dictionaries, sequences and objects (by their EntityProperty members, else public properties).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        None,
        Boolean,
        Integer,
        Double,
        String,
        Object,
        Array
    }

    /// <summary>
    /// One value: Value holds a string, bool, long, double, IDictionary of values (Object) or IList of
    /// values (Array), or null for None.
    /// </summary>
    public struct DriverEntityValue
    {
        public DriverEntityValueType ValueType { get; }
        public object Value { get; }

        private DriverEntityValue(DriverEntityValueType type, object value)
        {
            ValueType = type;
            Value = value;
        }

        public DriverEntityValue(string value) : this(value == null ? DriverEntityValueType.None : DriverEntityValueType.String, value) { }
        public DriverEntityValue(bool value) : this(DriverEntityValueType.Boolean, value) { }
        public DriverEntityValue(long value) : this(DriverEntityValueType.Integer, value) { }
        public DriverEntityValue(double value) : this(DriverEntityValueType.Double, value) { }

        public static DriverEntityValue From(object value)
        {
            switch (value)
            {
                case null: return new DriverEntityValue(DriverEntityValueType.None, null);
                case DriverEntityValue v: return v;
                case string s: return new DriverEntityValue(s);
                case bool b: return new DriverEntityValue(b);
                case Enum e: return new DriverEntityValue(e.ToString());
                case float or double or decimal: return new DriverEntityValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case sbyte or byte or short or ushort or int or uint or long or ulong: return new DriverEntityValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case IDictionary d:
                    Dictionary<string, DriverEntityValue> entries = new Dictionary<string, DriverEntityValue>();
                    foreach (DictionaryEntry entry in d) entries[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = From(entry.Value);
                    return new DriverEntityValue(DriverEntityValueType.Object, entries);
                case IEnumerable list:
                    return new DriverEntityValue(DriverEntityValueType.Array, list.Cast<object>().Select(From).ToList());
            }
            Dictionary<string, DriverEntityValue> members = new Dictionary<string, DriverEntityValue>();
            PropertyInfo[] properties = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
            bool marked = properties.Any(p => p.IsDefined(typeof(EntityPropertyAttribute)));
            foreach (PropertyInfo p in properties)
            {
                EntityPropertyAttribute a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (marked && a == null) continue;
                members[a?.Id ?? p.Name] = From(p.GetValue(value));
            }
            return new DriverEntityValue(DriverEntityValueType.Object, members);
        }

        public string AsString()
        {
            switch (ValueType)
            {
                case DriverEntityValueType.None: return null;
                case DriverEntityValueType.String: return (string)Value;
                case DriverEntityValueType.Boolean: return (bool)Value ? "true" : "false";
                case DriverEntityValueType.Object: case DriverEntityValueType.Array: return ToString();
                default: return Convert.ToString(Value, CultureInfo.InvariantCulture);
            }
        }

        public bool AsBool()
        {
            switch (ValueType)
            {
                case DriverEntityValueType.Boolean: return (bool)Value;
                case DriverEntityValueType.Integer: return (long)Value != 0;
                case DriverEntityValueType.Double: return (double)Value != 0;
                case DriverEntityValueType.String:
                    string s = ((string)Value).Trim().ToLowerInvariant();
                    return s == "true" || s == "yes" || s == "on" || s == "1";
                default: return false;
            }
        }

        public double AsDouble()
        {
            switch (ValueType)
            {
                case DriverEntityValueType.Boolean: return (bool)Value ? 1 : 0;
                case DriverEntityValueType.Integer: return (long)Value;
                case DriverEntityValueType.Double: return (double)Value;
                case DriverEntityValueType.String:
                    double d;
                    return double.TryParse(((string)Value).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
                default: return 0;
            }
        }

        public long AsLong()
        {
            return ValueType == DriverEntityValueType.Integer ? (long)Value : (long)Math.Round(AsDouble());
        }

        public override string ToString()
        {
            switch (ValueType)
            {
                case DriverEntityValueType.Object:
                    return "{" + string.Join(", ", ((IDictionary<string, DriverEntityValue>)Value).Select(e => e.Key + ": " + e.Value)) + "}";
                case DriverEntityValueType.Array:
                    return "[" + string.Join(", ", ((IList<DriverEntityValue>)Value).Select(e => e.ToString())) + "]";
                case DriverEntityValueType.String:
                    return "\"" + Value + "\"";
                default:
                    return AsString() ?? "null";
            }
        }
    }

    public struct DriverEntityLocalizedString
    {
        public string Text { get; }
        public object Translations { get; }

        public DriverEntityLocalizedString(string text, object translations)
        {
            Text = text;
            Translations = translations;
        }
    }

    /// <summary>One choice of a string-valued type: its wire value and display text.</summary>
    public class DriverEntityAvailableValue
    {
        public string Value { get; }
        public DriverEntityLocalizedString DisplayName { get; }
        public bool IsHidden { get; }

        public DriverEntityAvailableValue(string value, DriverEntityLocalizedString displayName, bool isHidden)
        {
            Value = value;
            DisplayName = displayName;
            IsHidden = isHidden;
        }
    }

    public class DriverEntityTypeDefinition
    {
        public DriverEntityValueType ValueType { get; }
        public DriverEntityValueType ItemType { get; }
        public string ItemTypeRef { get; }
        public object Range { get; }
        public string Units { get; }
        public List<DriverEntityAvailableValue> AvailableValues { get; }
        public Dictionary<string, DriverEntityPropertyDefinition> Properties { get; }

        public DriverEntityTypeDefinition(DriverEntityValueType valueType, DriverEntityValueType itemType, string itemTypeRef, object range, string units, List<DriverEntityAvailableValue> availableValues, Dictionary<string, DriverEntityPropertyDefinition> properties)
        {
            ValueType = valueType;
            ItemType = itemType;
            ItemTypeRef = itemTypeRef;
            Range = range;
            Units = units;
            AvailableValues = availableValues;
            Properties = properties;
        }
    }

    public class DriverEntityPropertyDefinition
    {
        public DriverEntityLocalizedString DisplayName { get; }
        public string TypeRef { get; }
        public DriverEntityTypeDefinition Type { get; }
        public string RangeProperty { get; }
        public string RelativeRange { get; }
        public object Range { get; }
        public string AvailableValues { get; }

        public DriverEntityPropertyDefinition(DriverEntityLocalizedString displayName, string typeRef, DriverEntityTypeDefinition type, string rangeProperty, string relativeRange, object range, string availableValues)
        {
            DisplayName = displayName;
            TypeRef = typeRef;
            Type = type;
            RangeProperty = rangeProperty;
            RelativeRange = relativeRange;
            Range = range;
            AvailableValues = availableValues;
        }
    }
}
