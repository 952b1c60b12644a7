/*
 * Where a device page shows: on the home screen and in its room, opened by a click on the tile or
 * only a tile. The items the settings prompt for become setup items, the others keep the settings'
 * defaults; retrieveAttributes reads all four back into the settings.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int index)
			: base(owner, "Screen", index)
			{
			_device					= device;
			_settings				= settings;
			}

		public void establishAttributes()
			{
			if (_settings.promptScreen)						{ owner.Integrator.addScreen(_settings.defHome, _settings.defRoom); }
			if (_settings.promptClick)						{ owner.Integrator.addClick(_settings.defClick); }
			if (_settings.promptTileOnly)					{ owner.Integrator.addTileOnly(_settings.defTileOnly); }
			owner.Integrator.addMissingUI(_settings.defHome, _settings.defRoom, _settings.defClick, _settings.defFeedback, _settings.defTileOnly);
			}

		public void retrieveAttributes()
			{
			_settings.hasHome		= owner.Integrator.getBool("Navigation Home");
			_settings.hasRoom		= owner.Integrator.getBool("Navigation Room");
			_settings.hasClick		= owner.Integrator.getBool("Navigation Click");
			_settings.hasTileOnly	= owner.Integrator.getBool("Tile Only");
			onConsole?.Invoke($"     <Screen> {_device?.Name} : {_settings.hasHome} : {_settings.hasRoom} : {_settings.hasClick} : {_settings.hasTileOnly}");
			}

		private readonly SOLNOTECBaseDevice			_device;
		private readonly CPLLCSDKDeviceSettings		_settings;
		}
	}
