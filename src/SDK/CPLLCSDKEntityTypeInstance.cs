/*
 * A data type a driver registers with the host: the host's type instance, also holding the CLR
 * type the definition was made from (null when none was given).
 */
using System;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK {
  public class CPLLCSDKEntityTypeInstance : EntityTypeInstance {
    public Type ClrType { get; }

    public CPLLCSDKEntityTypeInstance(DriverEntityTypeDefinition definition, Type type) : base(definition) {
      ClrType = type;
    }
  }
}
