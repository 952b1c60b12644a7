/*
 * A block of text on the device page: a title (the owner property named after the control) and a
 * number of lines under it ("<name> Line1", ...). setText shows a new title and lines.
 */
using System.Linq;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUITextDisplay : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUITextDisplay(ICPLLCOwner owner, string name, int index, int lines)
			: base(owner, name, index)
			{
			_text					= Enumerable.Repeat(string.Empty, lines + 1).ToArray();
			_text[0]				= name;
			}

		public void establishProperties()
			{
			_shown					= Enumerable.Range(0, _text.Length).Select(i => property<string>((i == 0) ? name : $"{name} Line{i}")).ToArray();
			}

		public void initializeUI()							{ show(); }

		/// <summary>
		/// Lines beyond the control's number are dropped; a null text shows empty.
		/// </summary>
		public void setText(string title, string line1, string line2, string line3)
			{
			string[]				text	= { title, line1, line2, line3 };
			lock (_text)			{ for (int i = 0; i < _text.Length; i++) { _text[i] = ((i < text.Length) ? text[i] : null) ?? string.Empty; } }
			show();
			}

		private void show()
			{
			if (_shown == null)		{ return; }
			lock (_text)			{ for (int i = 0; i < _text.Length; i++) { _shown[i].Value = _text[i]; } }
			}

		private readonly string[]					_text;
		private SOLNOTECProperty<string>[]			_shown;
		}
	}
