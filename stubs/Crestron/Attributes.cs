/*
 * Stand-in for the host SDK's entity-model attributes: EntityDataType names a data type by id, and
 * EntityProperty marks the members that become its properties (optionally under another id). The
 * configuration item kinds the stand-in host understands sit beside them.
 */
using System;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Attributes
{
    /// <summary>How the host shows and edits a configuration item.</summary>
    public enum ConfigurationItemKind
    {
        String,
        Boolean,
        Number,
        List,
        Link,
        Display,
        Saved
    }
}
