/*
 * The base value type of a SOLNOTECTypeDefinition<T>: T's CLR type (nullable unwrapped), mapped
 * the way SOLNOTECEntityConvert.describe maps property types.
 */
using System;

using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK {
  public static class SOLNOTECGetType {
    public static Type getPropertyType<T>() {
      return Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
    }

    public static DriverEntityValueType getDriverEntityValueType<T>(ICPLLCOwner owner, object propertyType) {
      SOLNOTECEntityConvert.describe(propertyType as Type ?? getPropertyType<T>(), out DriverEntityValueType valueType, out _, out _, out _);
      return valueType;
    }
  }
}
