/*
 * An action the owner offers the host: a command registered on the owner's entity under the
 * action's id and kept in the owner's Actions. When the host runs it, onExecuted gets the id and
 * the host's arguments.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
	{
	public class SOLNOTECAction
		{
		public Action<string, IDictionary<string, DriverEntityValue>>	onExecuted;

		/// <summary>
		/// Creates the action and registers it, replacing any action of the same id. The host's
		/// command takes no title, so name is not kept.
		/// </summary>
		public static SOLNOTECAction Create(ICPLLCOwner owner, string id, string name)
			{
			SOLNOTECAction			a	= new SOLNOTECAction();
			Remove(owner, id);
			owner.Actions[id]		= a;
			owner.Entity?.RegisterCommand(id, new DelegateCommandInstance((i, args) => a.onExecuted?.Invoke(i, args)));
			return a;
			}

		public static void Remove(ICPLLCOwner owner, string id)
			{
			owner.Actions.Remove(id);
			owner.Entity?.UnregisterCommand(id);
			}
		}
	}
