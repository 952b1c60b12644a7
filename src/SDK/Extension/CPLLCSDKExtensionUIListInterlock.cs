/*
 * A button list of which one item at a time is active, as a device's modes or inputs: each slot
 * has "<slot>.Active", and "<name>.Current" holds the active item. Pressing an item makes it the
 * only active one; setMode does the same for a mode the device reports.
 */
using System;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
		{
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string name, int index, string item, int number)
			: base(owner, name, index, item, number)		{ }

		public string Current								{ get { lock (_lock) { return _current; } } }

		public override void establishProperties()
			{
			_active					= Enumerable.Range(1, number).Select(n => property<bool>($"{slot(n)}.Active")).ToArray();
			_shown					= property<string>($"{name}.Current");
			base.establishProperties();
			}

		/// <summary>
		/// Matched ignoring case; a mode no slot holds leaves none active.
		/// </summary>
		public void setMode(string mode)
			{
			lock (_lock)			{ _current = mode ?? string.Empty; }
			show();
			}

		protected override void press(int n)
			{
			string					pressed	= itemAt(n);
			if (pressed == null)	{ return; }
			setMode(pressed);
			base.press(n);
			}

		protected override void show()
			{
			base.show();
			if (_active == null)	{ return; }
			string					current	= Current;
			for (int n = 1; n <= number; n++)				{ _active[n - 1].Value = string.Equals(itemAt(n), current, StringComparison.OrdinalIgnoreCase); }
			_shown.Value			= current;
			}

		private readonly object						_lock			= new object();
		private string								_current		= string.Empty;
		private SOLNOTECProperty<bool>[]			_active;
		private SOLNOTECProperty<string>			_shown;
		}
	}
