/*
 * The featured tile's text of a weather station: the conditions (or "Raining"), the temperature,
 * the humidity and the wind, each in the user's units, or "No data" while the station is
 * unavailable.
 */
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
  public partial class CPLLCSDKDeviceWeather
  {
    private string tileSource()
    {
      if (!device.isAvailable)
        return "No data";
      var parts = new List<string>();
      if (device.hasRain && device.isRaining)
        parts.Add("Raining");
      else if (!string.IsNullOrEmpty(device.conditions))
        parts.Add(device.conditions);
      if (device.hasTemperature)
        parts.Add(temperature(device.temperature));
      if (device.hasHumidity)
        parts.Add($"{device.humidity}%");
      if (device.hasWind)
        parts.Add($"{windSpeed(device.windSpeed)} {compass(device.windDirection)}");
      return string.Join(", ", parts);
    }
  }
}
