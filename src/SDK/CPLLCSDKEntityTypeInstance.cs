/*
 * A data type a driver registers with the host: the host's type instance. The CLR type the
 * definition was made from is not kept; nothing reads it back.
 */
using System;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK {
  public class CPLLCSDKEntityTypeInstance : EntityTypeInstance {
    public CPLLCSDKEntityTypeInstance(DriverEntityTypeDefinition definition, Type type) : base(definition) {
    }
  }
}
