namespace SOLNOTEC.Support;

/// <summary>
/// Raised by SOLNOTECAnalog with the current level, 0 to 65535.
/// </summary>
public delegate void SOLNOTECAnalogChanged(ushort value);
