/*
 * The settings a driver entity is built with and runs by: what kind of device it is (extension,
 * serial, TCP), which setup items it prompts for and their defaults, which UI parts, actions and
 * events it offers, and the texts and icons of its controls. Some are then refreshed from the
 * applied configuration.
 */
using System;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKDeviceSettings
		{
		// Kind of device
		public bool		isExtension			{ get; set; } = true;
		public bool		isDevice			{ get; set; }
		public bool		isSerial			{ get; set; }
		public bool		isTcp				{ get; set; }
		public bool		isTesting			{ get; set; }

		// Connection defaults
		public bool		hasLogin			{ get; set; }
		public bool		hasPassword			{ get; set; }
		public bool		loginRequired		{ get; set; }
		public string	defHost				{ get; set; } = string.Empty;
		public int		defPort				{ get; set; }
		public string	defUsername			{ get; set; } = string.Empty;
		public string	defPassword			{ get; set; } = string.Empty;
		public int		defPolling			{ get; set; } = 60;

		// Which setup items are prompted for
		public bool		promptScreen		{ get; set; }
		public bool		promptClick			{ get; set; }
		public bool		promptTileOnly		{ get; set; }
		public bool		promptAuto			{ get; set; }
		public bool		promptAutoSeconds	{ get; set; }
		public bool		promptStop			{ get; set; }
		public bool		promptFeedback		{ get; set; }
		public bool		promptPin			{ get; set; }
		public bool		promptPolling		{ get; set; }
		public bool		promptShadeTime		{ get; set; }
		public bool		promptTransition	{ get; set; }
		public bool		promptDrapeType		{ get; set; }
		public bool		promptShadeStop		{ get; set; }
		public bool		promptFields		{ get; set; }
		public bool		promptIcons			{ get; set; }

		// Their defaults
		public bool		defHome				{ get; set; }
		public bool		defRoom				{ get; set; } = true;
		public bool		defClick			{ get; set; }
		public bool		defTileOnly			{ get; set; }
		public bool		defFeedback			{ get; set; }
		public bool		defStop				{ get; set; }
		public string	defAuto				{ get; set; } = string.Empty;
		public string	defDrapeType		{ get; set; } = string.Empty;
		public bool		forceFeedback		{ get; set; }
		public bool		forcePin			{ get; set; }
		public bool		forceStop			{ get; set; }

		// What the entity offers, partly refreshed from the applied configuration
		public bool		hasUi				{ get; set; } = true;
		public bool		hasActions			{ get; set; } = true;
		public bool		hasEvents			{ get; set; } = true;
		public bool		hasFeedbackActions	{ get; set; }
		public bool		hasEnableDisable	{ get; set; }
		public bool		hasHome				{ get; set; }
		public bool		hasRoom				{ get; set; }
		public bool		hasClick			{ get; set; }
		public bool		eatClick			{ get; set; }
		public bool		hasTileOnly			{ get; set; }
		public bool		hasAuto				{ get; set; }
		public bool		hasPin				{ get; set; }
		public bool		hasOpen				{ get; set; }
		public bool		hasClose			{ get; set; }
		public bool		useOnlyFeedback		{ get; set; }
		public bool		useSaveState		{ get; set; }
		public long		pinExpire			{ get; set; }
		public long		units				{ get; set; }
		public string	tempScale			{ get; set; } = string.Empty;
		public string	eventItem			{ get; set; } = string.Empty;

		// Texts and icons of the controls
		public string	coverType			{ get; set; } = string.Empty;
		public string	ui					{ get; set; } = string.Empty;
		public string	uiTitle				{ get; set; } = string.Empty;
		public string	iconOpen			{ get; set; } = string.Empty;
		public string	iconClose			{ get; set; } = string.Empty;
		public string	iconStop			{ get; set; } = string.Empty;
		public string	textOpen			{ get; set; } = string.Empty;
		public string	textClose			{ get; set; } = string.Empty;
		public string	textStop			{ get; set; } = string.Empty;
		public string	uiOpen				{ get; set; } = string.Empty;
		public string	uiOpenFeedback		{ get; set; } = string.Empty;
		public string	uiOpening			{ get; set; } = string.Empty;
		public string	uiClose				{ get; set; } = string.Empty;
		public string	uiCloseFeedback		{ get; set; } = string.Empty;
		public string	uiClosing			{ get; set; } = string.Empty;
		public string	uiStop				{ get; set; } = string.Empty;
		public string	uiStopFeedback		{ get; set; } = string.Empty;
		public string	uiAutoMinutes		{ get; set; } = string.Empty;
		public string	uiAutoSeconds		{ get; set; } = string.Empty;

		/// <summary>
		/// The user's temperature scale: "Celsius" or "Fahrenheit" decide, anything else (the
		/// device's own scale) gives deviceCelsius.
		/// </summary>
		public bool isCelsius(bool deviceCelsius)
			{
			if (string.Equals(tempScale, "Celsius", StringComparison.OrdinalIgnoreCase))		{ return true; }
			if (string.Equals(tempScale, "Fahrenheit", StringComparison.OrdinalIgnoreCase))	{ return false; }
			return deviceCelsius;
			}
		}
	}
