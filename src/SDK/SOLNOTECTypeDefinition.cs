/*
 * Turns CLR types into entity data type definitions and registers them with the driver. FromType
 * unwraps nullables, collections and dictionaries down to an enum or object type, and reuses any
 * id the owner or driver already knows. Otherwise it builds a SOLNOTECTypeDefinition:
 * string-valued with available values for enums, or with one property per member for objects. For
 * objects it recurses so that member types are defined first. SOLNOTECTypeDefinition<T> collects
 * properties and available values, registers them with the driver under its Name on Create, and
 * unregisters that name on Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using Newtonsoft.Json;

namespace SOLNOTEC.SDK {
  /// <summary>
  /// Holds only the recursive FromType entry points. It shares its name with the generic definition
  /// class below.
  /// </summary>
  public static class SOLNOTECTypeDefinition {
    /// <summary>
    /// Create an entity data type, or return an existing one.
    /// </summary>
    /// <typeparam name="T">Any type supported by SOLNOTECGetType.getDriverEntityValueType.</typeparam>
    /// <param name="owner">Entity host for the type.</param>
    /// <param name="id">Optional. The entity type id, name, reference or URI that you want for the type. When absent, the type name will be
    /// the .normalizedName of the type.</param>
    /// <returns>The entity type id to use, or null when the type needs no type definition.</returns>
    public static string  FromType<T>(ICPLLCOwner owner, string id = null) {
      // Forwards to the Type overload. A null id means the typeId of the unwrapped type is used.
      return FromType(owner, typeof(T), id);
    }

    /// <summary>
    /// Create an entity data type, or return an existing one.
    /// </summary>
    /// <param name="owner">Entity host for the type.</param>
    /// <param name="type">Any type supported by SOLNOTECGetType.getDriverEntityValueType.</param>
    /// <param name="id">Optional. The entity type id, name, reference or URI that you want for the type. When absent, the type name will be
    /// the .normalizedName of the type.</param>
    /// <returns>The entity type id to use, or null when the type needs no type definition.</returns>
    public static string  FromType(ICPLLCOwner owner, Type type, string id = null) {
      // int? becomes int, and a non-nullable type is kept as it is.
      Type        nonNullableType       = Nullable.GetUnderlyingType(type) ?? type;
      Type        arrayableElementType  = SOLNOTECEntityConvert.itemType(nonNullableType);
      if (arrayableElementType != null) {
        // When itemType reports an element type, the element's definition is returned instead. The
        // result is null when that element type is the type itself.
        return arrayableElementType == nonNullableType ? null : FromType(owner, arrayableElementType, null);
      }

      // Dictionaries are defined through keyValueType, falling back to object when keyValueType
      // returns null.
      if (SOLNOTECEntityConvert.isDictionary(nonNullableType))
        return FromType(owner, SOLNOTECEntityConvert.keyValueType(nonNullableType) ?? typeof(Object), null);

      // A type that is neither an enum nor accepted by isObject gets no definition, so null is
      // returned.
      if (!nonNullableType.IsEnum && !SOLNOTECEntityConvert.isObject(nonNullableType))
        return null;

      id              =  id   ?? SOLNOTECEntityConvert.typeId(nonNullableType);
      // An id already on this owner is returned as is. This prevents a second definition and ends
      // the recursion for types that refer back to themselves.
      if (owner.TypeDefinitions.ContainsKey(id))
        return id;

      // _find checks the driver's own lookup, so ids the driver already knows are used without a
      // local definition.
      if (_find(owner, id))
        // driver built-in type, presumably
        return id;

      if (nonNullableType.IsEnum) {
        // Enum definitions are string-valued, and their available values come from the enumerants.
        var av                  = new SOLNOTECTypeDefinition<string>(owner, id, nonNullableType);
        av.AddEnumAvailableValues(nonNullableType);
        owner.TypeDefinitions[id] = av;
        av.Create();
        return id;
      }

      SOLNOTECTypeDefinition<object> typeDefinition = new SOLNOTECTypeDefinition<object>(owner, id, nonNullableType);

      // Registered before the members are walked, so a member of the same type, or a cycle A to B
      // to A, hits the ContainsKey check above instead of recursing forever.
      owner.TypeDefinitions[id]     = typeDefinition;

      foreach (var property in SOLNOTECEntityConvert.members(nonNullableType)) {
        // Determine data type; derived enum types for enum members.
        var memberType          = SOLNOTECEntityConvert.memberType(property.Value);
        // Defines the member's own type first and ignores the result. For class A { B b; }, B's
        // definition is created before A's Create runs.
        FromType(owner, memberType);
        typeDefinition.AddProperty(property.Key, memberType);   // uses normal member type mapping.
      }

      typeDefinition.Create();
      return id;
    }

    /// <summary>
    /// Check for duplicates: whether the driver already knows the type id.
    /// </summary>
    static bool       _find(ICPLLCOwner owner, string id) {
      // True when find on the owner's lookup returns anything for id.
      return SOLNOTECEntityConvert.find(SOLNOTECEntityConvert.lookupFor(owner), id) != null;
    }
  }

  /// <summary>
  /// Creates entity data type definitions that are used when defining custom entity models.
  /// </summary>
  /// <remarks>
  /// Serves as a convenience class to generate a data type definition without the consumer
  /// needing to populate an instance of DriverEntityDataTypeDefinition.
  /// </remarks>
  public class SOLNOTECTypeDefinition<T> : ICPLLCTypeDefinition {
    /// <summary>
    /// Backing store for onConsole. It can always be set, but the getter only hands it out while
    /// testing.
    /// </summary>
    Action<string>                            _console;
    public Action<string, Exception>          onException;
    public Action<string, IDictionary<string, DriverEntityValue>> onExecuted;
    private string _name;
    /// <summary>
    /// Taken from owner.Entity; Create and Remove both go through it.
    /// </summary>
    internal ReflectedAttributeDriverEntity   _driver               { get; set; }
    internal ICPLLCOwner                      _owner                { get; set; }
    internal DelegateCommandInstance          _getTypeCommand       { get; set; }
    /// <summary>
    /// The CLR type passed along with the definition in Create. It is null when the two-argument
    /// constructor is used.
    /// </summary>
    internal Type                             _type                 { get; set; }
    public List<KeyValuePair<string, DriverEntityPropertyDefinition>>   _properties         { get; set; }
    public List<DriverEntityAvailableValue>                             _availableValues    { get; set; }

    /// <summary>
    /// Leaves the owner and both lists null. AddProperty recreates _properties when it finds it
    /// null.
    /// </summary>
    public SOLNOTECTypeDefinition() {
      
    }

    public SOLNOTECTypeDefinition(ICPLLCOwner owner, string name) : this(owner, name, null) {}

    public SOLNOTECTypeDefinition(ICPLLCOwner owner, string name, Type type) {
      _owner              = owner;
      Name                = name;
      _driver             = owner.Entity;
      _type               = type;
      _properties         = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();
      _availableValues    = new List<DriverEntityAvailableValue>();
    }

    public Action<string>           onConsole {
      get {
        // Logging is returned only when the owner is testing or there is no owner. Otherwise every
        // onConsole?.Invoke is skipped.
        if (_owner?.isTesting ?? true)
          return _console;
        return null;
      }
      set {
        _console    = value;
      }
    }

    public string                   Name {
      get {
        return _name;
      }
      set {
        _name = value;
      }
    }

    public override string ToString() {
      return "Type-" + Name + "/SOLNOTECTypeDefinition<>";
    }

    /// <typeparam name="T1">Each of this enum's enumerants (returned by its .GetNames) becomes an available value.</typeparam>
    public void AddEnumAvailableValues<T1>() {
      onConsole?.Invoke("Type-" + Name + "/AddEnumAvailableValues<>");
      AddEnumAvailableValues(typeof(T1));
    }

    /// <param name="enumType">Each of this enum's enumerants (returned by its .GetNames) becomes an available value,
    /// using its wire value when it has one.</param>
    public void AddEnumAvailableValues(Type enumType) {
      onConsole?.Invoke("Type-" + Name + "/AddEnumAvailableValues " + enumType.Name);
      foreach (var enumerant in Enum.GetNames(enumType)) {
        // An enumerant with a wire value uses that value as both value and display text. One
        // without a wire value goes through AddAvailableValues and gets a camel-cased value with
        // the enumerant name as its display text.
        var wireValue         = SOLNOTECEntityConvert.wireValue(enumType, enumerant);
        if (wireValue == null)
          AddAvailableValues(new List<string>() { enumerant });
        else
          _availableValues.Add(new DriverEntityAvailableValue(wireValue, new DriverEntityLocalizedString(wireValue, null), false));
      }
    }

    public void AddAvailableValues(List<string> availableValues) {
      onConsole?.Invoke("Type-" + Name + "/AddAvailableValues");
      foreach (var availableValue in availableValues) {
        // Only the value is camel-cased; the display name keeps the original text.
        var v = SOLNOTECEntityConvert.camelCase(availableValue);
        var displayName = new DriverEntityLocalizedString(availableValue, null);
        var                     wrappedAvailableValue = new DriverEntityAvailableValue(v, displayName, false);
        _availableValues.Add(wrappedAvailableValue);
      }
    }

    public void AddProperty(string name, string typeRef) {
      onConsole?.Invoke("Type-" + Name + "/AddProperty " + name + ":" + typeRef);
      if (_properties == null)
        _properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();

      // Refers to a type by typeRef only, with no inline type definition and no display name.
      var                         prop = new DriverEntityPropertyDefinition(default(DriverEntityLocalizedString), typeRef, null, null, null, null, null);
      _properties.Add(new KeyValuePair<string, DriverEntityPropertyDefinition>(name, prop));
    }

    public void AddProperty<T1>(string name, string typeRef = null, string itemTypeRef = null, string rangeProperty = null, string relativeRange = null, string availableValues       = null, string units          = null) {
      AddProperty(name, typeof(T1), typeRef, itemTypeRef, rangeProperty, relativeRange, availableValues, units);
    }

    public void AddProperty(string name, Type type, string typeRef = null, string itemTypeRef = null, string rangeProperty = null, string relativeRange = null, string availableValues       = null, string units          = null) {
      onConsole?.Invoke("Type-" + Name + "/AddProperty " + name + ":" + type.Name);
      if (_properties == null)
        _properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();

      DriverEntityValueType       valueType;
      DriverEntityValueType       itemType;
      string  mappedTypeRef;
      string  mappedItemTypeRef;
      // describe derives the value type, item type and type references from the CLR type. A
      // typeRef or itemTypeRef passed in explicitly takes precedence over these.
      SOLNOTECEntityConvert.describe(type, out valueType, out itemType, out mappedTypeRef, out mappedItemTypeRef);

      mappedTypeRef                     = typeRef     ?? mappedTypeRef;
      mappedItemTypeRef                 = itemTypeRef ?? mappedItemTypeRef;

      // only pass value type when no type reference -- else, when its ignored, you're left with nothing.
      DriverEntityTypeDefinition  propType   = mappedTypeRef == null ? new DriverEntityTypeDefinition(valueType, itemType, mappedItemTypeRef, null, units, null, null) : null;
      DriverEntityLocalizedString displayName            = default(DriverEntityLocalizedString);
      // units reaches only the inline definition, so it is dropped whenever a type reference is
      // present. rangeProperty, relativeRange and availableValues are always kept.
      var                         prop = new DriverEntityPropertyDefinition(displayName, mappedTypeRef, propType, rangeProperty, relativeRange, null, availableValues);
      _properties.Add(new KeyValuePair<string, DriverEntityPropertyDefinition>(name, prop));
      onConsole?.Invoke(String.Format("Type-{0}/AddProperty({1}) {2} ({3}) typeRef {4}, itemTypeRef {5}.", Name, name, valueType, itemType, mappedTypeRef, mappedItemTypeRef));
    }

    /// <summary>
    /// Registers this type definition with the driver's entity model.
    /// </summary>
    public void Create() {
      onConsole?.Invoke("Type-" + Name + "/Create");
      // Empty lists are passed as null rather than as empty collections. ToDictionary throws if
      // two properties share a name.
      Dictionary<string, DriverEntityPropertyDefinition>        properties      = _properties?.Count == 0 ? null : 
                                                                                    _properties?.ToDictionary(b => b.Key, b => b.Value);
      List<DriverEntityAvailableValue> availableValues = _availableValues?.Count == 0 ? null : 
                                                                                    _availableValues?.ToList();
      // The base value type comes from T, not from _type. FromType uses string for enums and
      // object for objects.
      var propertyType = SOLNOTECGetType.getPropertyType<T>();
      // The item type stays at its default, because collections inside a definition are described
      // per property instead.
      DriverEntityValueType itemValueType = default(DriverEntityValueType);
      var valueType = SOLNOTECGetType.getDriverEntityValueType<T>(_owner, propertyType);
      var type = new CPLLCSDKEntityTypeInstance(new DriverEntityTypeDefinition(valueType, itemValueType, null, null, null, availableValues, properties), _type);
      // Registered under Name, which is also the name Remove uses later.
      _driver.AddTypeReference(Name,  type);
      onConsole?.Invoke("Type-" + Name + "/Create done");
    }

    /// <summary>
    /// Removes this type from the driver's entity model. You can do this
    /// to make a new definition of the same kind.
    /// </summary>
    public void Remove() {
      onConsole?.Invoke("Type-" + Name + "/Remove");
      _driver.RemoveTypeReference(Name);
    }
  }

}
