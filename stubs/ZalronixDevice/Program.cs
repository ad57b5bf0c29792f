// Console start of the ZALRONIX500 device stand-in:
//   dotnet run --project stubs/ZalronixDevice -- [--variant 1|2|3] [--mode application|bootloader|legacy] [--port NAME]
// It prints the port for the program to open and runs until Enter is pressed or input ends.
using System;
using ZalronixDevice;

int variant = 3;
var mode = DeviceMode.Application;
string port = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--variant": variant = int.Parse(args[i + 1]); break;
        case "--mode": mode = Enum.Parse<DeviceMode>(args[i + 1], true); break;
        case "--port": port = args[i + 1]; break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

using var device = new SimulatedZalronix(variant, mode, port);
Console.WriteLine($"ZALRONIX500 variant {variant} in {mode} mode on port: {device.PortName}");
Console.ReadLine();
return 0;
