/*
 * Common part of the UI controls an owner shows on its device page (buttons, switches, sliders,
 * enable/disable, PIN entry). A control publishes its state as owner properties and takes the
 * host's input as property sets and actions; Dispose withdraws every property, action and event it
 * declared. name keeps a control's host ids apart from the owner's other ones, index is its place
 * on the page.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
	{
	public abstract class CPLLCSDKExtensionUI : IDisposable
		{
		protected CPLLCSDKExtensionUI(ICPLLCOwner owner, string name, int index)
			{
			this.owner				= owner;
			this.name				= name;
			this.index				= index;
			}

		public Action<string>								onConsole;
		public Action<string, Exception>					onException;

		protected readonly ICPLLCOwner	owner;
		protected readonly string		name;
		protected readonly int			index;

		/// <summary>
		/// Declares a property in the owner's Properties; a setter lets the host set it.
		/// </summary>
		protected SOLNOTECProperty<T> property<T>(string id, Action<T> setter = null)
			{
			SOLNOTECProperty<T>		p	= new SOLNOTECProperty<T>(owner, id, (setter == null) ? null : (v) => run(id, () => setter(v)));
			owner.Properties[id]	= p;
			_properties.Add(id);
			return p;
			}

		protected void action(string id, string title, Action execute)
			{
			SOLNOTECAction.Create(owner, id, title).onExecuted = (i, args) => run(id, execute);
			_actions.Add(id);
			}

		protected SOLNOTECEvent trigger(string id, string title)
			{
			_events.Add(id);
			return new SOLNOTECEvent(owner, id, title, true) { onConsole = onConsole, onException = onException };
			}

		/// <summary>
		/// Runs the host's input, passing a failure to onException.
		/// </summary>
		protected void run(string id, Action input)
			{
			onConsole?.Invoke($"     <{GetType().Name}> {name} : {id}");
			try									{ input(); }
			catch (Exception ex)				{ onException?.Invoke($"{GetType().Name} {id}", ex); }
			}

		public virtual void Dispose()
			{
			withdraw(owner, _properties, _actions, _events);
			_properties.Clear();
			_actions.Clear();
			_events.Clear();
			}

		/// <summary>
		/// Withdraws the properties, actions and events of these ids from the owner and the host.
		/// </summary>
		internal static void withdraw(ICPLLCOwner owner, IEnumerable<string> properties, IEnumerable<string> actions, IEnumerable<string> events)
			{
			foreach (string id in properties)	{ if (owner.Properties.TryGetValue(id, out ICPLLCProperty p)) { p.Remove(); owner.Properties.Remove(id); } }
			foreach (string id in actions)		{ SOLNOTECAction.Remove(owner, id); }
			foreach (string id in events)		{ SOLNOTECEvent.Remove(owner, id); }
			}

		private readonly List<string>	_properties			= new List<string>();
		private readonly List<string>	_actions			= new List<string>();
		private readonly List<string>	_events				= new List<string>();
		}
	}
