/*
 * A list of buttons on the device page, a number of slots named "<name>.<item>1", "<name>.<item>2"
 * and so on. Each slot's label is the owner property under its name and its press the action
 * "<slot>.Press"; setItems puts the items in the slots in order, and a press on a slot holding an
 * item reaches onPressed with the slot (from 1) and the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUIButtonList : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string name, int index, string item, int number)
			: base(owner, name, index)
			{
			this.item				= item;
			this.number				= number;
			}

		public Action<int, string>							onPressed;

		protected readonly string	item;
		protected readonly int		number;

		protected string slot(int n)						{ return $"{name}.{item}{n}"; }

		public virtual void establishProperties()
			{
			_labels					= Enumerable.Range(1, number).Select(n => property<string>(slot(n))).ToArray();
			show();
			}

		public void establishActions()
			{
			for (int n = 1; n <= number; n++)
				{
				int					pressed	= n;
				action($"{slot(n)}.Press", $"{item} {n}", () => press(pressed));
				}
			}

		public void setItems(IEnumerable<string> items)
			{
			lock (_lock)			{ _items = (items ?? Enumerable.Empty<string>()).Take(number).ToList(); }
			show();
			}

		/// <summary>
		/// The item in slot n (from 1), or null for an empty slot.
		/// </summary>
		protected string itemAt(int n)						{ lock (_lock) { return ((n >= 1) && (n <= _items.Count)) ? _items[n - 1] : null; } }

		protected virtual void press(int n)
			{
			string					pressed	= itemAt(n);
			if (pressed == null)	{ return; }
			onPressed?.Invoke(n, pressed);
			}

		protected virtual void show()
			{
			if (_labels == null)	{ return; }
			for (int n = 1; n <= number; n++)				{ _labels[n - 1].Value = itemAt(n) ?? string.Empty; }
			}

		private readonly object						_lock			= new object();
		private List<string>						_items			= new List<string>();
		private SOLNOTECProperty<string>[]			_labels;
		}
	}
