/*
 * A list of text lines on the device page, published as one owner property named after the
 * control (a list of strings) and shown by createUI. At most the control's number of lines is
 * kept; numbered puts "1. " and so on before each line, reversed shows the last line first.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUITextList : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string name, int index, int lines, bool numbered, bool reversed)
			: base(owner, name, index)
			{
			_max					= lines;
			_numbered				= numbered;
			_reversed				= reversed;
			}

		public void establishProperties()					{ _list = property<List<string>>(name); }

		/// <summary>
		/// Only in testing are the lines written to the console.
		/// </summary>
		public void Link(bool testing)						{ _testing = testing; }

		public void initializeUI()							{ show(); }

		public string createUI(int indent)
			{
			return CPLLCSDKUIX.uiControlGroupBegin(indent)
				+ CPLLCSDKUIX.uiBeginOfLine("TextList", indent + 3) + CPLLCSDKUIX.uiId(name + index) + CPLLCSDKUIX.uiValue(name) + CPLLCSDKUIX.uiEndofLine(true)
				+ CPLLCSDKUIX.uiControlGroupEnd(indent);
			}

		public void setLines(List<string> lines)
			{
			IEnumerable<string>		l		= lines ?? new List<string>();
			if (_reversed)			{ l = l.Reverse(); }
			List<string>			shown	= l.Take(_max).Select((s, i) => _numbered ? $"{i + 1}. {s}" : s).ToList();
			lock (_lock)			{ _lines = shown; }
			if (_testing)			{ foreach (string s in shown) { onConsole?.Invoke($"     <TextList> {name} : {s}"); } }
			show();
			}

		private void show()
			{
			if (_list == null)		{ return; }
			lock (_lock)			{ _list.Value = _lines; }
			}

		private readonly object						_lock			= new object();
		private readonly int						_max;
		private readonly bool						_numbered;
		private readonly bool						_reversed;
		private SOLNOTECProperty<List<string>>		_list;
		private List<string>						_lines			= new List<string>();
		private bool								_testing;
		}
	}
