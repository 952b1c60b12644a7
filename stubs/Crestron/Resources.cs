/*
 * Stand-in for what the host hands a driver when it creates it: creation args (the driver's data
 * directory) and implementation resources (a component logger and the init logger, whose debug flag
 * the host sets). ConsoleComponentLogger is the plain logger a host part hands in.
 */
using System;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverControllerCreationArgs
    {
        public string DriverDataDirectoryPath { get; }

        public DriverControllerCreationArgs(string driverDataDirectoryPath)
        {
            DriverDataDirectoryPath = driverDataDirectoryPath;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public interface IComponentLogger
    {
        void Log(string message);
    }

    /// <summary>Logger of the driver's start-up; DebugEnabled is the host's debug flag for it.</summary>
    public class DriverInitLogger
    {
        public bool DebugEnabled { get; set; }
    }

    public class DriverImplementationResources
    {
        public IComponentLogger Logger { get; }
        public DriverInitLogger InitLogger { get; }

        public DriverImplementationResources(IComponentLogger logger, DriverInitLogger initLogger)
        {
            Logger = logger;
            InitLogger = initLogger;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Base
{
    using Crestron.DeviceDrivers.SDK;

    public class ConsoleComponentLogger : IComponentLogger
    {
        public void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
