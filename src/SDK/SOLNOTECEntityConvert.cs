/*
 * How CLR types map onto entity data types, for SOLNOTECTypeDefinition. typeId is a type's
 * [EntityDataType] id, else its normalized (camel-cased) name. Lists and arrays have an item type,
 * dictionaries a value type, and other classes and structs outside the core library are objects
 * whose members are their [EntityProperty] members (else their public properties), keyed by wire
 * name. describe gives the value type, item type and type references of a property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;

using Newtonsoft.Json.Serialization;

using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK {
  public static class SOLNOTECEntityConvert {
    static readonly CamelCaseNamingStrategy _camel = new CamelCaseNamingStrategy();

    public static string camelCase(string name) {
      return name == null ? null : _camel.GetPropertyName(name, false);
    }

    public static string typeId(Type type) {
      return type.GetCustomAttribute<EntityDataTypeAttribute>()?.Id ?? camelCase(Regex.Replace(type.Name, "`[0-9]+$", string.Empty));
    }

    /// <summary>
    /// The element type of an array or sequence, null for strings, dictionaries and other types.
    /// </summary>
    public static Type itemType(Type type) {
      if (type == typeof(string) || isDictionary(type))
        return null;
      if (type.IsArray)
        return type.GetElementType();
      Type sequence = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type
                    : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
      if (sequence != null)
        return sequence.GetGenericArguments()[0];
      return typeof(IEnumerable).IsAssignableFrom(type) ? typeof(object) : null;
    }

    public static bool isDictionary(Type type) {
      return typeof(IDictionary).IsAssignableFrom(type) || _dictionary(type) != null;
    }

    /// <summary>
    /// The value type of a generic dictionary, null for other types.
    /// </summary>
    public static Type keyValueType(Type type) {
      return _dictionary(type)?.GetGenericArguments()[1];
    }

    static Type _dictionary(Type type) {
      return new[] { type }.Concat(type.GetInterfaces()).FirstOrDefault(i => i.IsGenericType
        && (i.GetGenericTypeDefinition() == typeof(IDictionary<,>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)));
    }

    public static bool isObject(Type type) {
      return (type.IsClass || (type.IsValueType && !type.IsPrimitive && !type.IsEnum))
        && type.Assembly != typeof(object).Assembly && itemType(type) == null && !isDictionary(type);
    }

    public static IEnumerable<KeyValuePair<string, MemberInfo>> members(Type type) {
      MemberInfo[] marked = type.GetMembers(BindingFlags.Public | BindingFlags.Instance)
        .Where(m => (m is PropertyInfo || m is FieldInfo) && m.IsDefined(typeof(EntityPropertyAttribute))).ToArray();
      IEnumerable<MemberInfo> chosen = marked.Length > 0 ? marked
        : type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
      return chosen.Select(m => new KeyValuePair<string, MemberInfo>(m.GetCustomAttribute<EntityPropertyAttribute>()?.Id ?? m.Name, m)).ToList();
    }

    public static Type memberType(MemberInfo member) {
      return (member as PropertyInfo)?.PropertyType ?? (member as FieldInfo)?.FieldType;
    }

    /// <summary>
    /// The enumerant's [EnumMember] value, or null when it declares none.
    /// </summary>
    public static string wireValue(Type enumType, string name) {
      return enumType.GetField(name)?.GetCustomAttribute<EnumMemberAttribute>()?.Value;
    }

    public static void describe(Type type, out DriverEntityValueType valueType, out DriverEntityValueType itemValueType, out string typeRef, out string itemTypeRef) {
      type            = Nullable.GetUnderlyingType(type) ?? type;
      itemValueType   = default(DriverEntityValueType);
      typeRef         = null;
      itemTypeRef     = null;
      Type item       = itemType(type) ?? (isDictionary(type) ? keyValueType(type) ?? typeof(object) : null);
      if (item != null) {
        // Lists are arrays of their items; dictionaries are objects whose entries are their values.
        valueType     = isDictionary(type) ? DriverEntityValueType.Object : DriverEntityValueType.Array;
        describe(item, out itemValueType, out _, out itemTypeRef, out _);
      } else if (type == typeof(bool)) {
        valueType     = DriverEntityValueType.Boolean;
      } else if (type == typeof(sbyte) || type == typeof(byte) || type == typeof(short) || type == typeof(ushort)
              || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)) {
        valueType     = DriverEntityValueType.Integer;
      } else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) {
        valueType     = DriverEntityValueType.Double;
      } else if (type == typeof(string) || type.IsEnum) {
        valueType     = DriverEntityValueType.String;
        typeRef       = type.IsEnum ? typeId(type) : null;
      } else {
        valueType     = DriverEntityValueType.Object;
        typeRef       = isObject(type) ? typeId(type) : null;
      }
    }

    /// <summary>
    /// The type lookup of the entity the owner registers its types with, for find.
    /// </summary>
    public static Func<string, EntityTypeInstance> lookupFor(ICPLLCOwner owner) {
      CPLLCSDKExtensionBase entity = owner?.Entity as CPLLCSDKExtensionBase ?? owner?.Base;
      return entity == null ? null : entity.getTypeInstance;
    }

    public static EntityTypeInstance find(Func<string, EntityTypeInstance> lookup, string id) {
      return lookup?.Invoke(id);
    }
  }
}
