/*
 * Builds touch-panel markup as plain strings by joining fixed fragments from
 * CPLLCSDKExtensionStrings with indentation spaces, element names and attribute values. Small
 * prefix helpers such as bind, command, navigate and translate shape a single value. uiAttribute
 * turns a name and value into attribute text and returns nothing for a null or empty value, which
 * the many uiBound and uiCommand wrappers rely on so that optional attributes simply vanish. Page,
 * header, group and footer helpers emit opening and closing pieces that callers pair with matching
 * indents. The last methods build CPLLCSDKUIXButton objects from device settings.
 */
namespace SOLNOTEC.SDK.Extension
{
	using System;
	using SOLNOTEC.BaseClass;

	public static class CPLLCSDKUIX
	{
		public const string cEOL = "\r\n";

		// UI utility routines

		public static string uiRemoveSpaces(string input) {
			// Removes every occurrence of guixFormat030, the fragment that the header, page and
			// footer helpers pass as their first format argument.
			return input.Replace(CPLLCSDKExtensionStrings.guixFormat030, string.Empty);
		}

		public static string uiSingular(string input) {
			// TrimEnd strips every trailing lowercase 's' character rather than just one, and it
			// leaves an uppercase 'S' alone.
			return input.TrimEnd(new Char[] {'s'});
		}

		public static string bind(string property) {
			return CPLLCSDKExtensionStrings.guixFormat040 + property + CPLLCSDKExtensionStrings.guixFormat041;
		}

		public static string translate(string key) {
			// cleanIt removes this same guixFormat080 prefix, which turns a translated key back
			// into the plain key.
			return CPLLCSDKExtensionStrings.guixFormat080 + key;
		}

		public static string fixedName(string name){
			return CPLLCSDKExtensionStrings.guixFormat081 + name;
		}

		public static string fixedBool(bool value) {
			return value ? CPLLCSDKExtensionStrings.guixFormat001 : CPLLCSDKExtensionStrings.guixFormat000;
		}

		public static string variable(string name) {
			return CPLLCSDKExtensionStrings.guixFormat076 + name;
		}

		public static string command(string name) {
			return CPLLCSDKExtensionStrings.guixFormat073 + name;
		}

		public static string navigate(string target) {
			// Null, empty, the guixFormat083 target and anything already starting with
			// guixFormat082 or guixFormat089 all pass through unchanged. Only other targets get
			// the guixFormat082 prefix, so passing an already prefixed target again does not
			// double the prefix.
			if (String.IsNullOrEmpty(target)) { return target; }
			if (target == CPLLCSDKExtensionStrings.guixFormat083) { return target; }
			if (target.StartsWith(CPLLCSDKExtensionStrings.guixFormat082)) { return target; }
			if (target.StartsWith(CPLLCSDKExtensionStrings.guixFormat089)) { return target; }
			return CPLLCSDKExtensionStrings.guixFormat082 + target;
		}

		// UI element routines

		public static string uiHeader(bool home = false, bool room = true) {
			string xhome = fixedBool(home);
			string xroom = fixedBool(room);
			return CPLLCSDKExtensionStrings.guixFormat051 +
				string.Format(CPLLCSDKExtensionStrings.guixFormat002, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat009, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat016, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat008, CPLLCSDKExtensionStrings.guixFormat030, xhome, xroom, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat021, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006);
		}

		public static string uiHeader(bool home = false, bool room = true, bool click = false, bool tile = false, bool pin = false) {
			// Setting home or pin turns both click and tile off, and tile without click is
			// dropped, so tile survives only when click is also on. For example, click false with
			// tile true ends with tile false, xtile set to guixFormat024 and xclick empty.
			if ((home) || (pin)) {
				click = false;
				tile = false;
			}
			if ((!click) && (tile)) {
				tile = false;
			}
			string xhome = fixedBool(home);
			string xroom = fixedBool(room);
			string xtile = !tile ? CPLLCSDKExtensionStrings.guixFormat024 : string.Empty;
			if ((!tile) && (!click)) {
				xtile = CPLLCSDKExtensionStrings.guixFormat024;
			}
			// xclick is guixFormat023 only when click stayed on, and xtile is guixFormat024
			// whenever tile ended false.
			string xclick = !click ? string.Empty : CPLLCSDKExtensionStrings.guixFormat023;
			return CPLLCSDKExtensionStrings.guixFormat051 +
				string.Format(CPLLCSDKExtensionStrings.guixFormat013, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat017, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat015, CPLLCSDKExtensionStrings.guixFormat030, xtile, xclick, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat011, CPLLCSDKExtensionStrings.guixFormat030, xhome, xroom, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat021, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006);
		}

		public static string uiTile(bool home, bool room, string icon, string status = null, string action = null,
			string navigation = null, string secondaryIcon = null, string altIconText = null, int indent = 3) {
			// Every attribute goes through uiAttribute, so a null or empty icon, status, secondary
			// icon or alternative text leaves that attribute out. The action is wrapped by command
			// only when present, so a missing action adds no attribute instead of a bare command
			// prefix. Navigation is passed through navigate, which keeps null as null.
			return uiBeginOfLine(CPLLCSDKExtensionStrings.guixFormat047, indent) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat014, icon) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat046, altIconText) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat053, status) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat044, String.IsNullOrEmpty(action) ? null : command(action)) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat045, navigate(navigation)) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat048, secondaryIcon) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat042, fixedBool(home)) +
				uiAttribute(CPLLCSDKExtensionStrings.guixFormat043, fixedBool(room)) +
				uiEndofLine(true);
		}

		// UI page routines

		public static string uiPageBegin(string page, bool isDefault = false) {
			string xdefault = fixedBool(isDefault);
			return string.Format(CPLLCSDKExtensionStrings.guixFormat003, CPLLCSDKExtensionStrings.guixFormat030, page, xdefault, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat057, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006);
		}

		public static string uiPageSubTitle(string page) {
			return page + CPLLCSDKExtensionStrings.guixFormat074;
		}

		public static string uiPageBegin(string page, string title, string inputParameters = null) {
			// The input-parameters block is added only when inputParameters is non-empty. The
			// subtitle is the page name followed by guixFormat074, as built by uiPageSubTitle.
			return string.Format(CPLLCSDKExtensionStrings.guixFormat022, CPLLCSDKExtensionStrings.guixFormat030, page) +
				CPLLCSDKExtensionStrings.guixFormat010 + title + CPLLCSDKExtensionStrings.guixFormat012 + uiPageSubTitle(page) + CPLLCSDKExtensionStrings.guixFormat019 +
				(String.IsNullOrEmpty(inputParameters) ? string.Empty : CPLLCSDKExtensionStrings.guixFormat026 + inputParameters + CPLLCSDKExtensionStrings.guixFormat027) +
				CPLLCSDKExtensionStrings.guixFormat018 + string.Format(CPLLCSDKExtensionStrings.guixFormat057, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006);
		}

		public static string uiPageEnd() {
			return string.Format(CPLLCSDKExtensionStrings.guixFormat020, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) +
				string.Format(CPLLCSDKExtensionStrings.guixFormat025, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006);
		}

		// UI control and button list routines

		public static string uiAlertsBegin(int indent = 3) {
			// Alert, control-group and button-group markers are prefixed with indent spaces. The
			// defaults of 3, 12 and 15 give each kind its usual depth, and an End call should use
			// the same indent as its Begin so the lines match up. A negative indent makes new
			// string throw ArgumentOutOfRangeException.
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat004;
		}

		public static string uiAlertsEnd(int indent = 3) {
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat005;
		}

		public static string uiFooter(string alerts = "") {
			// With no alerts, the fixed guixFormat029 line is used. Otherwise the alerts text is
			// wrapped by uiAlertsBegin and uiAlertsEnd at indent 3, and guixFormat078 always ends
			// the footer.
			return string.Format(CPLLCSDKExtensionStrings.guixFormat028, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) +
				(string.IsNullOrEmpty(alerts) ? string.Format(CPLLCSDKExtensionStrings.guixFormat029, CPLLCSDKExtensionStrings.guixFormat030, CPLLCSDKExtensionStrings.guixFormat006) : uiAlertsBegin(3) + alerts + uiAlertsEnd(3)) +
				CPLLCSDKExtensionStrings.guixFormat078;
		}

		public static string uiControlGroupBegin(int indent = 12) {
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat079;
		}

		public static string uiControlGroupBegin(string visible, int indent = 12) {
			// These overloads put a bound visibility attribute from uiVisible between the opening
			// fragment and guixFormat018, so the group's visibility follows that property.
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat037 + uiVisible(visible) + CPLLCSDKExtensionStrings.guixFormat018;
		}

		public static string uiButtonGroupBegin(int indent = 15) {
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat049;
		}

		public static string uiButtonGroupBegin(string visible, int indent = 15) {
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat052 + uiVisible(visible) + CPLLCSDKExtensionStrings.guixFormat018;
		}

		public static string uiButtonGroupEnd(int indent = 15) {
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat050;
		}

		public static string uiControlGroupEnd(int indent = 12) {
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat036;
		}

		// UI element structure routines

		public static string uiBeginOfLine(string element, int indent) {
			// Fills guixFormat031 with the indent spaces and the element name. Attributes are
			// appended after it, and uiEndofLine finishes the line.
			return string.Format(CPLLCSDKExtensionStrings.guixFormat031, new string(' ', indent), element);
		}

		public static string uiBeginOfLine(int indent) {
			return new string(' ', indent) ?? string.Empty;
		}

		public static string uiNewLine(int indent) {
			return CPLLCSDKExtensionStrings.guixFormat006 + new string(' ', indent);
		}

		public static string uiEndofLine(bool close = true) {
			// With close true, guixFormat032 comes before the guixFormat006 terminator. With close
			// false, only the terminator is added.
			return (close ? CPLLCSDKExtensionStrings.guixFormat032 : string.Empty) + CPLLCSDKExtensionStrings.guixFormat006;
		}

		public static string uiEndElement(string element, int indent) {
			return new string(' ', indent) + CPLLCSDKExtensionStrings.guixFormat033 + element + CPLLCSDKExtensionStrings.guixFormat018;
		}

		public static string uiAttribute(string name, string value) {
			// A null or empty value yields an empty string rather than an empty attribute, which
			// lets every wrapper below pass optional values straight through. Otherwise the result
			// is the name, guixFormat034, the value and guixFormat035.
			if (string.IsNullOrEmpty(value)) { return string.Empty; }
			return name + CPLLCSDKExtensionStrings.guixFormat034 + value + CPLLCSDKExtensionStrings.guixFormat035;
		}

		// UI attribute routines

		public static string uiBound(string name, string property) {
			// Wraps the property with bind before making it an attribute. The wrappers that follow
			// differ only in the attribute name they pass.
			return uiAttribute(name, bind(property));
		}

		public static string uiCommand(string name, string command) {
			return uiAttribute(name, CPLLCSDKUIX.command(command));
		}

		public static string uiFixedBool(string name, bool value) {
			return uiAttribute(name, fixedBool(value));
		}

		public static string uiId(string id) {
			return CPLLCSDKExtensionStrings.guixFormat038 + id + CPLLCSDKExtensionStrings.guixFormat035;
		}

		public static string uiIcon(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat014, property);
		}

		public static string uiStatus(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat053, property);
		}

		public static string uiStatusIcon(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat039, property);
		}

		public static string uiLabel(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat007, property);
		}

		public static string uiSecondaryLabel(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat084, property);
		}

		public static string uiValue(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat055, property);
		}

		public static string uiToggleValue(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat059, property);
		}

		public static string uiSliderValue(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat058, property);
		}

		public static string uiTitle(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat054, property);
		}

		public static string uiLine1Label(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat060, property);
		}

		public static string uiLine2Label(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat067, property);
		}

		public static string uiLine3Label(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat068, property);
		}

		public static string uiButtonLabel(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat061, property);
		}

		public static string uiVisible(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat066, property);
		}

		public static string uiEnabled(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat069, property);
		}

		public static string uiFormat(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat062, property);
		}

		public static string uiRadialValue(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat063, property);
		}

		public static string uiGaugeFillColor(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat064, property);
		}

		public static string uiErrorText(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat065, property);
		}

		public static string uiSource(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat092, property);
		}

		public static string uiMessageLabel(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat085, property);
		}

		public static string uiProceedButtonLabel(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat090, property);
		}

		public static string uiCancelButtonLabel(string property) {
			return uiBound(CPLLCSDKExtensionStrings.guixFormat091, property);
		}

		public static string uiItemLabel(string subProperty) {
			// Unlike uiBound, the value opens with guixFormat087 instead of guixFormat040 but
			// keeps the same guixFormat041 closing.
			return uiAttribute(CPLLCSDKExtensionStrings.guixFormat088, CPLLCSDKExtensionStrings.guixFormat087 + subProperty + CPLLCSDKExtensionStrings.guixFormat041);
		}

		public static string uiAction(string command) {
			return uiCommand(CPLLCSDKExtensionStrings.guixFormat044, command);
		}

		public static string uiButtonAction(string command) {
			return uiCommand(CPLLCSDKExtensionStrings.guixFormat071, command);
		}

		public static string uiProceedAction(string command) {
			return uiCommand(CPLLCSDKExtensionStrings.guixFormat072, command);
		}

		public static string uiButtonPressAction(string command) {
			return uiCommand(CPLLCSDKExtensionStrings.guixFormat070, command);
		}

		public static string uiDNAVAction(string name, string command) {
			// Takes the attribute name from the caller, unlike the fixed-name action wrappers
			// around it.
			return uiCommand(name, command);
		}

		public static string uiNavigation(string target) {
			return uiAttribute(CPLLCSDKExtensionStrings.guixFormat045, navigate(target));
		}

		public static string uiActionParameters(string parameters) {
			return uiAttribute(CPLLCSDKExtensionStrings.guixFormat077, parameters);
		}

		public static string uiNavigationParameters(string parameters) {
			return uiAttribute(CPLLCSDKExtensionStrings.guixFormat086, parameters);
		}

		public static string uiInputParameters(string parameters) {
			return uiAttribute(CPLLCSDKExtensionStrings.guixFormat056, parameters);
		}

		public static string cleanIt(string input) {
			// Removes the guixFormat080 prefix that translate adds wherever it appears in the
			// string. A null input throws NullReferenceException, so every settings text passed by
			// the button builders must be non-null.
			return input.Replace(CPLLCSDKExtensionStrings.guixFormat080, string.Empty);
		}

		public static CPLLCSDKUIXButton openButton(CPLLCSDKDeviceSettings settings) {
			// The open button takes its moving text from settings.uiClosing, while the close
			// button takes it from settings.uiOpening. Each button's active flag follows the
			// settings' hasOpen or hasClose value.
			return new CPLLCSDKUIXButton { icon = settings.iconOpen, text = settings.textOpen, uiText = cleanIt(settings.uiOpen), uiFeedback = cleanIt(settings.uiOpenFeedback), uiMoving = cleanIt(settings.uiClosing), active = settings.hasOpen };
		}

		public static CPLLCSDKUIXButton closeButton(CPLLCSDKDeviceSettings settings) {
			return new CPLLCSDKUIXButton { icon = settings.iconClose, text = settings.textClose, uiText = cleanIt(settings.uiClose), uiFeedback = cleanIt(settings.uiCloseFeedback), uiMoving = cleanIt(settings.uiOpening), active = settings.hasClose };
		}

		public static CPLLCSDKUIXButton stopButton(SOLNOTECBaseDeviceOpenCloseStop device, CPLLCSDKDeviceSettings settings) {
			// Stop takes its active flag from the device's hasStop instead of from settings, and
			// it reuses uiStop as its moving text.
			return new CPLLCSDKUIXButton { icon = settings.iconStop, text = settings.textStop, uiText = cleanIt(settings.uiStop), uiFeedback = cleanIt(settings.uiStopFeedback), uiMoving = cleanIt(settings.uiStop), active = device.hasStop };
		}
	}
}
