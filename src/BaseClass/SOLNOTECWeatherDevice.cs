/*
 * A weather station as its hub driver reports it: current readings in metric units (temperature in
 * the device's own scale, wind in meters per second, rain in millimeters, lightning distance in
 * kilometers, pressure in pressureUnits), the features it has, its extra sensors, the alerts
 * issued for its area and its forecast. A time of DateTime.MinValue means none reported.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECWeatherDevice : SOLNOTECBaseDevice
    {
        public bool isCelsius { get; set; }

        public bool hasTemperature { get; set; }
        public bool hasHumidity { get; set; }
        public bool hasWind { get; set; }
        public bool hasRain { get; set; }
        public bool hasPressure { get; set; }
        public bool hasElevation { get; set; }
        public bool hasUV { get; set; }
        public bool hasSolarRadiation { get; set; }
        public bool hasLightLevel { get; set; }
        public bool hasLightning { get; set; }
        public bool hasBattery { get; set; }
        public bool hasSensors { get; set; }
        public bool hasAlerts { get; set; }
        public bool hasForecast { get; set; }

        public string conditions { get; set; }
        public double temperature { get; set; }
        /// <summary>
        /// Relative humidity in percent.
        /// </summary>
        public double humidity { get; set; }
        public double windSpeed { get; set; }
        public double windGust { get; set; }
        /// <summary>
        /// Compass bearing in degrees, north 0.
        /// </summary>
        public long windDirection { get; set; }
        public bool isRaining { get; set; }
        /// <summary>
        /// Millimeters per hour.
        /// </summary>
        public double rainRate { get; set; }
        public double rainToday { get; set; }
        public double pressure { get; set; }
        public string pressureUnits { get; set; }
        /// <summary>
        /// The pressure is measured at the station, not reduced to sea level.
        /// </summary>
        public bool isStationPressure { get; set; }
        /// <summary>
        /// Meters above sea level.
        /// </summary>
        public double elevation { get; set; }
        public double uv { get; set; }
        /// <summary>
        /// Watts per square meter.
        /// </summary>
        public double solarRadiation { get; set; }
        /// <summary>
        /// Lux.
        /// </summary>
        public double lightLevel { get; set; }
        public DateTime lightningTime { get; set; } = DateTime.MinValue;
        public long lightningDistance { get; set; }
        public long lightningCount { get; set; }
        public double batteryVolts { get; set; }
        public DateTime updated { get; set; } = DateTime.MinValue;

        public List<SOLNOTECWeatherSensor> sensors { get; set; } = new List<SOLNOTECWeatherSensor>();
        public List<SOLNOTECWeatherAlert> alerts { get; set; } = new List<SOLNOTECWeatherAlert>();
        public List<SOLNOTECWeatherForecast> forecast { get; set; } = new List<SOLNOTECWeatherForecast>();
    }

    /// <summary>
    /// An extra sensor of a station; isUsed leaves unused channels out.
    /// </summary>
    public class SOLNOTECWeatherSensor
    {
        public string id { get; set; }
        public string name { get; set; }
        public SOLNOTECWeatherSensorKind kind { get; set; }
        public bool isUsed { get; set; } = true;
        public double temperature { get; set; }
        /// <summary>
        /// Negative when the sensor has no humidity reading.
        /// </summary>
        public double humidity { get; set; } = -1;
        /// <summary>
        /// Soil moisture in percent or the air quality index.
        /// </summary>
        public double value { get; set; }
        public bool isWet { get; set; }
    }

    /// <summary>
    /// An alert issued for the station's area; end is DateTime.MinValue when open-ended.
    /// </summary>
    public class SOLNOTECWeatherAlert
    {
        public string id { get; set; }
        public string eventName { get; set; }
        /// <summary>
        /// As the issuer rates it, e.g. Minor, Moderate, Severe or Extreme.
        /// </summary>
        public string severity { get; set; }
        public DateTime end { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// One day of the forecast; precipChance is negative when not given.
    /// </summary>
    public class SOLNOTECWeatherForecast
    {
        public DateTime date { get; set; }
        public string conditions { get; set; }
        public double high { get; set; }
        public double low { get; set; }
        public int precipChance { get; set; } = -1;
    }
}
