namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What an extra sensor of a weather station measures.
    /// </summary>
    public enum SOLNOTECWeatherSensorKind
    {
        temperature,
        soilMoisture,
        leak,
        airQuality
    }
}
