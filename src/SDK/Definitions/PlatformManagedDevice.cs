/*
 * Declares the platform:ManagedDevice record, one entry of the list of devices a platform manages,
 * and the UX categories a device is shown under.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions {
    /// <summary>
    /// Other comes first, so it has the value 0 and is the category of any record whose category is
    /// zero or was never set.
    /// </summary>
    public enum DeviceUxCategory {
        Other,
        Hvac,
        Light,
        Lock,
        Outlet,
        PowerController,
        SecuritySystem,
        Sensor,
        Shade
    }

    [EntityDataType(Id = "platform" + ":" + "ManagedDevice")]
    public class PlatformManagedDevice {
        /// <summary>
        /// The setters are private, so only the constructor below assigns these properties, and a
        /// record does not change after it is made.
        /// </summary>
        [EntityProperty] public DeviceUxCategory                UxCategory                        { get; private set; }
        [EntityProperty] public string                          Name                              { get; private set; }
        [EntityProperty] public string                          Manufacturer                      { get; private set; }
        [EntityProperty] public string                          Model                             { get; private set; }
        [EntityProperty] public string                          SerialNumber                      { get; private set; }

        /// <summary>
        /// Each argument is stored as given, without checks, so a null name, manufacturer, model or
        /// serial number stays null in the record.
        /// </summary>
        public PlatformManagedDevice(DeviceUxCategory uxCategory, string name, string manufacturer, string model, string serialNumber) {
            UxCategory          = uxCategory;
            Name                = name;
            Manufacturer        = manufacturer;
            Model               = model;
            SerialNumber        = serialNumber;
        }
    }
}
