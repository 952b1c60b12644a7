/*
 * Holds the data for one touch-panel button, such as those built by the CPLLCSDKUIX open, close
 * and stop helpers. Every string starts empty rather than null, and numbers and flags start at
 * zero or false. hasAction alone starts true, so a button has an action unless one is turned off.
 */
namespace SOLNOTEC.SDK.Extension
{
	using System;

	public class CPLLCSDKUIXButton
	{
		public CPLLCSDKUIXButton() {}

		int _index = default(int);
		public int index {
			get { return _index; }
			set { _index = value; }
		}
		string _id = String.Empty;
		public string id {
			get { return _id; }
			set { _id = value; }
		}
		string _icon = String.Empty;
		public string icon {
			get { return _icon; }
			set { _icon = value; }
		}
		string _text = String.Empty;
		public string text {
			get { return _text; }
			set { _text = value; }
		}
		string _uiText = String.Empty;
		public string uiText {
			get { return _uiText; }
			set { _uiText = value; }
		}
		string _uiFeedback = String.Empty;
		public string uiFeedback {
			get { return _uiFeedback; }
			set { _uiFeedback = value; }
		}
		string _uiMoving = String.Empty;
		public string uiMoving {
			get { return _uiMoving; }
			set { _uiMoving = value; }
		}
		bool _active = default(bool);
		public bool active {
			get { return _active; }
			set { _active = value; }
		}
		bool _hasAction = true;
		public bool hasAction {
			get { return _hasAction; }
			set { _hasAction = value; }
		}
		string _actionParameters = String.Empty;
		public string actionParameters {
			get { return _actionParameters; }
			set { _actionParameters = value; }
		}
		bool _hasNavigation = default(bool);
		public bool hasNavigation {
			get { return _hasNavigation; }
			set { _hasNavigation = value; }
		}
		string _navigation = String.Empty;
		public string navigation {
			get { return _navigation; }
			set { _navigation = value; }
		}
		string _navigationParameters = String.Empty;
		public string navigationParameters {
			get { return _navigationParameters; }
			set { _navigationParameters = value; }
		}
		bool _noAttributes = default(bool);
		public bool noAttributes{
			get { return _noAttributes; }
			set { _noAttributes = value; }
		}
		bool _hasStatusIcon = default(bool);
		public bool hasStatusIcon {
			get { return _hasStatusIcon; }
			set { _hasStatusIcon = value; }
		}

		public override string ToString() {
			// Summarises index, id, icon, text, active, navigation and hasAction through the
			// guixFormat075 template. The other fields do not appear in the text.
			return string.Format(CPLLCSDKExtensionStrings.guixFormat075, index, id, icon, text, active, navigation, hasAction);
		}
	}
}
