/*
 * SOLNOTECTypeDefinition.FromType on an extension driver in the stand-in host: enums, objects,
 * nullables, lists and dictionaries become data types registered with the host under their ids,
 * member types before the types that use them, and are removed again.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Base;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace MotionBlinds.Tests
{
    public class TypeDefinitionTests
    {
        public enum Speed { Slow, [EnumMember(Value = "fast-wire")] Fast }

        /// <summary>
        /// The explicit `Id` names this type, while the unmarked `Part` and `Setting` are
        /// registered under their lowercased class names.
        /// </summary>
        [EntityDataType(Id = "test:Motor")]
        public class Motor
        {
            [EntityProperty] public Speed Speed { get; set; }
            [EntityProperty(Id = "pos")] public int? Position { get; set; }
            [EntityProperty] public List<Part> Parts { get; set; }
            [EntityProperty] public Dictionary<string, Setting> Settings { get; set; }
            /// <summary>
            /// Without `EntityProperty` this member is left out of the definition's properties.
            /// </summary>
            public string Unmarked { get; set; }
        }

        public class Part { public string Name { get; set; } public double Weight { get; set; } public Motor Owner { get; set; } }

        public class Setting { public bool On { get; set; } }

        /// <summary>
        /// A minimal extension that serves as the host the type definitions are registered with.
        /// </summary>
        sealed class Owner : CPLLCSDKExtensionBase
        {
            public Owner() : base(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(new ConsoleComponentLogger(), new DriverInitLogger()), "types")
            {
                // Both sides point at this object, so registrations made through either land in
                // the same `TypeReferences` and `TypeDefinitions`.
                Base = this; Entity = this;
            }
        }

        static DriverEntityTypeDefinition definition(Owner owner, string id) { return owner.TypeReferences[id].Definition; }

        [Fact]
        public void An_object_type_registers_its_member_types_first_and_is_removed_again()
        {
            Owner owner = new Owner();
            Assert.Equal("test:Motor", SOLNOTECTypeDefinition.FromType<Motor>(owner));
            // The key order shows the enum and both member types registered before "test:Motor"
            // itself.
            Assert.Equal(new[] { "speed", "part", "setting", "test:Motor" }, owner.TypeReferences.Keys);

            DriverEntityTypeDefinition motor = definition(owner, "test:Motor"), speed = definition(owner, "speed");
            Assert.Equal(DriverEntityValueType.Object, motor.ValueType);
            Assert.Equal(new[] { "Speed", "pos", "Parts", "Settings" }, motor.Properties.Keys);
            Assert.Equal("speed", motor.Properties["Speed"].TypeRef);
            // A nullable int needs no type reference and is described directly as `Integer`.
            Assert.Equal((null, DriverEntityValueType.Integer), (motor.Properties["pos"].TypeRef, motor.Properties["pos"].Type.ValueType));
            // A list becomes an `Array` whose items are objects that refer to "part".
            Assert.Equal((DriverEntityValueType.Array, DriverEntityValueType.Object, "part"), (motor.Properties["Parts"].Type.ValueType, motor.Properties["Parts"].Type.ItemType, motor.Properties["Parts"].Type.ItemTypeRef));
            // A dictionary becomes an `Object` whose values refer to "setting".
            Assert.Equal((DriverEntityValueType.Object, "setting"), (motor.Properties["Settings"].Type.ValueType, motor.Properties["Settings"].Type.ItemTypeRef));
            Assert.Equal("test:Motor", definition(owner, "part").Properties["Owner"].TypeRef);
            Assert.Equal(DriverEntityValueType.String, speed.ValueType);
            Assert.Equal(new[] { "slow:Slow", "fast-wire:fast-wire" }, speed.AvailableValues.Select(v => v.Value + ":" + v.DisplayName.Text));

            // Asking again defines nothing new.
            Assert.Equal("test:Motor", SOLNOTECTypeDefinition.FromType(owner, typeof(Motor)));
            Assert.Equal(4, owner.TypeReferences.Count);
            // Definitions are generic over `object` or `string`, so both casts are tried and
            // whichever matches is removed.
            foreach (ICPLLCTypeDefinition d in owner.TypeDefinitions.Values) { (d as SOLNOTECTypeDefinition<object>)?.Remove(); (d as SOLNOTECTypeDefinition<string>)?.Remove(); }
            // Removing every definition also empties the host's type references.
            Assert.Empty(owner.TypeReferences);
        }

        [Theory]
        [InlineData(typeof(int), null)]
        [InlineData(typeof(string), null)]
        [InlineData(typeof(List<long>), null)]
        [InlineData(typeof(Hashtable), null)]
        [InlineData(typeof(Speed?), "speed")]
        [InlineData(typeof(Part[]), "part")]
        [InlineData(typeof(IReadOnlyDictionary<string, Setting>), "setting")]
        public void Nullables_lists_and_dictionaries_are_defined_by_their_item_type_and_plain_values_need_none(System.Type type, string id)
        {
            Owner owner = new Owner();
            // Plain values and untyped collections give a null id, while nullables, arrays and
            // dictionaries give the id of their item type.
            Assert.Equal(id, SOLNOTECTypeDefinition.FromType(owner, type));
            // `id ?? ""` lets the null cases check that nothing was registered.
            Assert.Equal(id != null, owner.TypeReferences.ContainsKey(id ?? ""));
        }

        [Fact]
        public void A_type_the_host_already_knows_is_used_without_a_definition_of_its_own()
        {
            Owner owner = new Owner();
            // A definition is registered under "setting" before `FromType` runs.
            EntityTypeInstance known = new EntityTypeInstance(new DriverEntityTypeDefinition(DriverEntityValueType.Object, default, null, null, null, null, null));
            owner.AddTypeReference("setting", known);
            Assert.Equal("setting", SOLNOTECTypeDefinition.FromType<Dictionary<string, Setting>>(owner));
            Assert.Same(known, owner.TypeReferences["setting"]);
            Assert.Empty(owner.TypeDefinitions);
        }
    }
}
