/*
 * Stand-in for the host SDK's driver entities. An entity publishes property values (batched through
 * its PropertyChangeTracker), commands the host runs through the executors registered with
 * AddCommand, data types it registers, and child controllers it adds and removes. The host's side
 * reads PropertyValues, SubControllers and TypeReferences, listens to the events, and calls
 * DoCommand and SetPropertyValue. Events a driver declares reach the host through EventRaised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Events;
using Crestron.DeviceDrivers.EntityModel.Properties;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel.Events
{
    public class PropertyValueChangedEventArgs : EventArgs
    {
        public string PropertyId { get; }
        public DriverEntityValue Value { get; }

        public PropertyValueChangedEventArgs(string propertyId, DriverEntityValue value)
        {
            PropertyId = propertyId;
            Value = value;
        }
    }

    public class DriverEventRaisedEventArgs : EventArgs
    {
        public string EventId { get; }

        public DriverEventRaisedEventArgs(string eventId)
        {
            EventId = eventId;
        }
    }

    public class SubControllersChangedEventArgs : EventArgs
    {
        public IReadOnlyList<ConfigurableDriverEntity> Added { get; }
        public IReadOnlyList<string> Removed { get; }

        public SubControllersChangedEventArgs(IReadOnlyList<ConfigurableDriverEntity> added, IReadOnlyList<string> removed)
        {
            Added = added;
            Removed = removed;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Properties
{
    /// <summary>
    /// Changes made inside a batch reach the host together when the outermost batch ends; outside a
    /// batch each change is published at once.
    /// </summary>
    public class PropertyChangeTracker
    {
        private readonly object _lock = new object();
        private readonly Action<string, DriverEntityValue> _publish;
        private readonly List<KeyValuePair<string, DriverEntityValue>> _pending = new List<KeyValuePair<string, DriverEntityValue>>();
        private int _depth;

        internal PropertyChangeTracker(Action<string, DriverEntityValue> publish)
        {
            _publish = publish;
        }

        public IDisposable StartBatchedUpdate()
        {
            lock (_lock) { _depth++; }
            return new Batch(this);
        }

        internal void Changed(string id, DriverEntityValue value)
        {
            lock (_lock)
            {
                if (_depth > 0) { _pending.Add(new KeyValuePair<string, DriverEntityValue>(id, value)); return; }
            }
            _publish(id, value);
        }

        private void end()
        {
            List<KeyValuePair<string, DriverEntityValue>> changes;
            lock (_lock)
            {
                if (--_depth > 0) return;
                changes = _pending.ToList();
                _pending.Clear();
            }
            foreach (KeyValuePair<string, DriverEntityValue> change in changes) _publish(change.Key, change.Value);
        }

        private sealed class Batch : IDisposable
        {
            private PropertyChangeTracker _tracker;

            public Batch(PropertyChangeTracker tracker)
            {
                _tracker = tracker;
            }

            public void Dispose()
            {
                System.Threading.Interlocked.Exchange(ref _tracker, null)?.end();
            }
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class BaseDriverEntity : IDisposable
    {
        private readonly Dictionary<string, DriverEntityValue> _values = new Dictionary<string, DriverEntityValue>();

        public BaseDriverEntity()
        {
            PropertyChangeTracker = new PropertyChangeTracker(publish);
        }

        public PropertyChangeTracker PropertyChangeTracker { get; }
        public bool IsDisposed { get; private set; }

        public event EventHandler<PropertyValueChangedEventArgs> PropertyValueChanged;

        public IReadOnlyDictionary<string, DriverEntityValue> PropertyValues
        {
            get { lock (_values) { return new Dictionary<string, DriverEntityValue>(_values); } }
        }

        public void NotifyPropertyChanged(string propertyId, DriverEntityValue value)
        {
            PropertyChangeTracker.Changed(propertyId, value);
        }

        /// <summary>Withdraws a property: the host no longer reads a value for it.</summary>
        public void RemoveProperty(string propertyId)
        {
            lock (_values) { _values.Remove(propertyId); }
        }

        private void publish(string propertyId, DriverEntityValue value)
        {
            lock (_values) { _values[propertyId] = value; }
            PropertyValueChanged?.Invoke(this, new PropertyValueChangedEventArgs(propertyId, value));
        }

        public virtual void Dispose()
        {
            IsDisposed = true;
        }
    }

    /// <summary>A data type an entity registers with the host.</summary>
    public class EntityTypeInstance
    {
        public DriverEntityTypeDefinition Definition { get; }

        public EntityTypeInstance(DriverEntityTypeDefinition definition)
        {
            Definition = definition;
        }
    }

    /// <summary>A command whose work is a delegate taking the command id and its arguments.</summary>
    public class DelegateCommandInstance
    {
        private readonly Action<string, IDictionary<string, DriverEntityValue>> _execute;

        public DelegateCommandInstance(Action<string, IDictionary<string, DriverEntityValue>> execute)
        {
            _execute = execute;
        }

        public void Execute(string id, IDictionary<string, DriverEntityValue> args)
        {
            _execute(id, args ?? new Dictionary<string, DriverEntityValue>());
        }
    }

    /// <summary>Runs a command the entity's command lookup finds; unknown ids and failures are logged.</summary>
    public class ExtensionDoCommandExecutor
    {
        private readonly Func<string, object> _getCommand;
        private readonly IComponentLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, object> getCommand, IComponentLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public bool Execute(string commandId, IDictionary<string, DriverEntityValue> args)
        {
            DelegateCommandInstance command = _getCommand(commandId) as DelegateCommandInstance;
            if (command == null) { _logger?.Log("no command " + commandId); return false; }
            try { command.Execute(commandId, args); return true; }
            catch (Exception e) { _logger?.Log("command " + commandId + " failed: " + e.Message); return false; }
        }
    }

    /// <summary>Sets a property through the setter the entity's command lookup finds under its id, as argument "value".</summary>
    public class ExtensionSetPropertyValueExecutor
    {
        private readonly Func<string, object> _getCommand;
        private readonly IComponentLogger _logger;

        public ExtensionSetPropertyValueExecutor(Func<string, object> getCommand, IComponentLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public bool Execute(string propertyId, DriverEntityValue value)
        {
            DelegateCommandInstance setter = _getCommand(propertyId) as DelegateCommandInstance;
            if (setter == null) { _logger?.Log("property " + propertyId + " cannot be set"); return false; }
            try { setter.Execute(propertyId, new Dictionary<string, DriverEntityValue> { { "value", value } }); return true; }
            catch (Exception e) { _logger?.Log("setting " + propertyId + " failed: " + e.Message); return false; }
        }
    }

    public class ReflectedAttributeDriverEntity : BaseDriverEntity
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, DelegateCommandInstance> _commands = new Dictionary<string, DelegateCommandInstance>();
        private readonly List<KeyValuePair<string, object>> _executors = new List<KeyValuePair<string, object>>();
        private readonly Dictionary<string, EntityTypeInstance> _types = new Dictionary<string, EntityTypeInstance>();
        private readonly Dictionary<string, ConfigurableDriverEntity> _children = new Dictionary<string, ConfigurableDriverEntity>();
        private readonly Dictionary<string, string> _events = new Dictionary<string, string>();

        public ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }

        public event EventHandler DefinitionChanged;
        public event EventHandler<SubControllersChangedEventArgs> SubControllersChanged;
        /// <summary>Host side: a declared event fired.</summary>
        public event EventHandler<DriverEventRaisedEventArgs> EventRaised;

        public void RegisterCommand(string id, DelegateCommandInstance command)
        {
            lock (_lock) { _commands[id] = command; }
        }

        public void UnregisterCommand(string id)
        {
            lock (_lock) { _commands.Remove(id); }
        }

        /// <summary>Declares an event the host can bind to, by id with its display name.</summary>
        public void RegisterEvent(string id, string name)
        {
            lock (_lock) { _events[id] = name; }
        }

        public void UnregisterEvent(string id)
        {
            lock (_lock) { _events.Remove(id); }
        }

        public IReadOnlyDictionary<string, string> RegisteredEvents
        {
            get { lock (_lock) { return new Dictionary<string, string>(_events); } }
        }

        /// <summary>Fires a declared event; an undeclared id reaches no one.</summary>
        public void RaiseEvent(string id)
        {
            bool known;
            lock (_lock) { known = id != null && _events.ContainsKey(id); }
            if (known) EventRaised?.Invoke(this, new DriverEventRaisedEventArgs(id));
        }

        public IReadOnlyCollection<string> CommandIds
        {
            get { lock (_lock) { return _commands.Keys.ToList(); } }
        }

        protected object GetCommand(string id)
        {
            lock (_lock) { return _commands.TryGetValue(id, out DelegateCommandInstance command) ? command : null; }
        }

        /// <summary>Registers an executor for the named command, or for every command when name is empty.</summary>
        protected void AddCommand(object owner, string name, object executor)
        {
            lock (_lock) { _executors.Add(new KeyValuePair<string, object>(name ?? string.Empty, executor)); }
        }

        private List<T> executors<T>(string id)
        {
            lock (_lock) { return _executors.Where(e => e.Key.Length == 0 || e.Key == id).Select(e => e.Value).OfType<T>().ToList(); }
        }

        /// <summary>Host side: runs a command; false when no executor ran it.</summary>
        public bool DoCommand(string commandId, IDictionary<string, DriverEntityValue> args)
        {
            return executors<ExtensionDoCommandExecutor>(commandId).Any(e => e.Execute(commandId, args));
        }

        /// <summary>Host side: sets a property value; false when no executor set it.</summary>
        public bool SetPropertyValue(string propertyId, DriverEntityValue value)
        {
            return executors<ExtensionSetPropertyValueExecutor>(propertyId).Any(e => e.Execute(propertyId, value));
        }

        public void AddTypeReference(string name, EntityTypeInstance type)
        {
            lock (_lock) { _types[name] = type; }
        }

        public void RemoveTypeReference(string name)
        {
            lock (_lock) { _types.Remove(name); }
        }

        public IReadOnlyDictionary<string, EntityTypeInstance> TypeReferences
        {
            get { lock (_lock) { return new Dictionary<string, EntityTypeInstance>(_types); } }
        }

        protected EntityTypeInstance TypeLookup(string name)
        {
            lock (_lock) { return name != null && _types.TryGetValue(name, out EntityTypeInstance type) ? type : null; }
        }

        protected DriverEntityValue CreateValueForObject(object value)
        {
            return DriverEntityValue.From(value);
        }

        protected DriverEntityValue CreateValueForObjects<T>(IEnumerable<T> values)
        {
            return DriverEntityValue.From(values?.ToList());
        }

        protected DriverEntityValue CreateValueForEntries<T>(IEnumerable<KeyValuePair<string, T>> entries)
        {
            return DriverEntityValue.From(entries?.ToDictionary(e => e.Key, e => e.Value));
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke(this, EventArgs.Empty);
        }

        public IReadOnlyDictionary<string, ConfigurableDriverEntity> SubControllers
        {
            get { lock (_lock) { return new Dictionary<string, ConfigurableDriverEntity>(_children); } }
        }

        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> add, IEnumerable<string> remove)
        {
            List<ConfigurableDriverEntity> added = (add ?? Enumerable.Empty<ConfigurableDriverEntity>()).ToList();
            List<string> removed = (remove ?? Enumerable.Empty<string>()).ToList();
            lock (_lock)
            {
                foreach (string id in removed) _children.Remove(id);
                foreach (ConfigurableDriverEntity child in added) _children[child.ControllerId] = child;
            }
            SubControllersChanged?.Invoke(this, new SubControllersChangedEventArgs(added, removed));
        }
    }

    /// <summary>A child controller as the host receives it: its id, its entity and its configuration controller.</summary>
    public class ConfigurableDriverEntity
    {
        public string ControllerId { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }

        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }
    }
}
