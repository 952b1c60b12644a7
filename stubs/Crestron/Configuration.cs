/*
 * Stand-in for the host SDK's data-driven configuration. A driver declares steps and items in the
 * definition of its controller args; the host shows them, applies defaults and the user's values
 * through the controller (action, step id, values) and gets item errors back. Live values are the
 * read-only texts a driver shows on its items. A serial driver's controller also receives the host's
 * transport.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Definitions;

namespace Crestron.DeviceDrivers.EntityModel.Definitions
{
    public class ConfigurationStep
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>One setting the host shows in a step; Default is what ApplyDefaults passes.</summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string StepId { get; set; }
        public ConfigurationItemKind Kind { get; set; }
        public string Label { get; set; }
        public string Prompt { get; set; }
        public DriverEntityValue? Default { get; set; }
        public bool Required { get; set; }
        public bool Secret { get; set; }
        public bool ReadOnly { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public List<string> Options { get; set; } = new List<string>();
    }

    public class DriverDefinition
    {
        public List<ConfigurationStep> Steps { get; } = new List<ConfigurationStep>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors
    {
        /// <summary>Item id to the error shown on that item.</summary>
        public IDictionary<string, string> ItemErrors { get; }
        public string Message { get; }

        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
        {
            ItemErrors = new Dictionary<string, string>(itemErrors);
            Message = message;
        }
    }

    public static class ConfigurationStepIds
    {
        /// <summary>The host's own step that only refreshes a controller.</summary>
        public const string Update = "update";
    }

    public class DataDrivenConfigurationControllerArgs
    {
        public string ControllerId { get; }
        public string DataDirectory { get; }
        public DriverDefinition Definition { get; } = new DriverDefinition();

        private DataDrivenConfigurationControllerArgs(string controllerId, string dataDirectory)
        {
            ControllerId = controllerId;
            DataDirectory = dataDirectory;
        }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(controllerId, args?.DriverDataDirectoryPath);
        }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            ApplyDefaults,
            UpdateValue,
            ConnectionOpened,
            Reinitialize
        }

        private readonly Dictionary<string, DriverEntityValue> _live = new Dictionary<string, DriverEntityValue>();

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            Args = args;
        }

        public DataDrivenConfigurationControllerArgs Args { get; }

        /// <summary>Called by the host with a step's values; null means the values were accepted.</summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        public virtual void SetTransport(IDriverEntityTransport transport) { }
        public virtual void UnsetTransport(IDriverEntityTransport transport) { }

        public void SetLiveValue(string itemId, DriverEntityValue value)
        {
            lock (_live) { _live[itemId] = value; }
        }

        public IReadOnlyDictionary<string, DriverEntityValue> LiveValues
        {
            get { lock (_live) { return new Dictionary<string, DriverEntityValue>(_live); } }
        }
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc _apply;
        private readonly Action<IDriverEntityTransport> _setTransport;
        private readonly Action<IDriverEntityTransport> _unsetTransport;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemValuesFunc apply, Action<IDriverEntityTransport> setTransport, Action<IDriverEntityTransport> unsetTransport)
            : base(args)
        {
            _apply = apply;
            _setTransport = setTransport;
            _unsetTransport = unsetTransport;
        }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values ?? new Dictionary<string, DriverEntityValue?>());
        }

        public override void SetTransport(IDriverEntityTransport transport) { _setTransport?.Invoke(transport); }
        public override void UnsetTransport(IDriverEntityTransport transport) { _unsetTransport?.Invoke(transport); }
    }
}
