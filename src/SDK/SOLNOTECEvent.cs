/*
 * Events the owner declares to the host, which automation can bind to. SOLNOTECEvent is one event,
 * kept in the owner's Events under its id and fired by Trigger. SOLNOTECChangeEvent pairs two of
 * them around a condition: Update fires the first when the condition turns true and the second
 * when it turns false again.
 */
using System;
using System.Linq;

namespace SOLNOTEC.SDK
	{
	public class SOLNOTECEvent
		{
		/// <summary>
		/// With establish set, the event replaces any event of the same id in the owner's Events and
		/// is declared to the host.
		/// </summary>
		public SOLNOTECEvent(ICPLLCOwner owner, string id, string name, bool establish)
			{
			_owner					= owner;
			ID						= id;
			Name					= name;
			if (!establish)			{ return; }
			Remove(owner, id);
			owner.Events[id]		= this;
			owner.Entity?.RegisterEvent(id, name);
			}

		public string ID									{ get; }
		public string Name									{ get; }
		public Action<string>								onConsole;
		public Action<string, Exception>					onException;

		/// <summary>
		/// An event id from a prefix and a display name, keeping only the name's letters and digits,
		/// e.g. ("Alert_", "Tornado Warning") gives "Alert_TornadoWarning".
		/// </summary>
		public static string id(string prefix, string name)
			{ return prefix + new string((name ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()); }

		public static void Remove(ICPLLCOwner owner, string id)
			{
			owner.Events.Remove(id);
			owner.Entity?.UnregisterEvent(id);
			}

		public void Trigger()
			{
			onConsole?.Invoke($"     <SOLNOTECEvent> Trigger : {ID} : {Name}");
			try									{ _owner.Entity?.RaiseEvent(ID); }
			catch (Exception ex)				{ onException?.Invoke($"SOLNOTECEvent.Trigger {ID}", ex); }
			}

		private readonly ICPLLCOwner	_owner;
		}

	public class SOLNOTECChangeEvent
		{
		/// <summary>
		/// Declares the event fired when the condition turns true (id, name) and the one fired when
		/// it turns false (falseId, falseName).
		/// </summary>
		public static SOLNOTECChangeEvent create(ICPLLCOwner owner, string id, string name, string falseId, string falseName, Action<string> console, Action<string, Exception> exception)
			{
			return new SOLNOTECChangeEvent
				{
				_true				= new SOLNOTECEvent(owner, id, name, true) { onConsole = console, onException = exception },
				_false				= new SOLNOTECEvent(owner, falseId, falseName, true) { onConsole = console, onException = exception }
				};
			}

		/// <summary>
		/// Fires only on a change: true after false (or after Reset) fires the first event, false
		/// after true fires the second.
		/// </summary>
		public void Update(bool state)
			{
			lock (_lock)
				{
				if (state == _state)				{ return; }
				_state						= state;
				}
			(state ? _true : _false).Trigger();
			}

		/// <summary>
		/// Forgets the condition, so the next true fires again.
		/// </summary>
		public void Reset()									{ lock (_lock) { _state = false; } }

		private readonly object			_lock				= new object();
		private SOLNOTECEvent			_true;
		private SOLNOTECEvent			_false;
		private bool					_state				= false;
		}
	}
