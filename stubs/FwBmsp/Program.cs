// Stand-in for fw-bmsp, the bootloader programmer that the program runs as Resources/fw-bmsp.exe.
// It talks to the ZALRONIX500 device stand-in's bootloader over the serial port, one text line a
// request ("$I", "$E", "$W <offset> <hex>", "$R <offset> <length>", "$G"), one line a reply
// ("OK [data]" or "ERR <reason>").
//   fw-bmsp --port=NAME [-i] [-e] [-w FILE] [-v FILE] [-R]
// -i prints "Chip ID: 0x...", -e erases, -w writes FILE (printing "N%" progress), -v verifies FILE,
// -R runs the application. Exit code 0 on success, 1 on any failure, 2 on bad arguments.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;

string port = null, writeFile = null, verifyFile = null;
bool identify = false, erase = false, run = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--port=")) port = args[i].Substring(7);
    else if (args[i] == "-i") identify = true;
    else if (args[i] == "-e") erase = true;
    else if (args[i] == "-R") run = true;
    else if (args[i] == "-w" && i + 1 < args.Length) writeFile = args[++i];
    else if (args[i] == "-v" && i + 1 < args.Length) verifyFile = args[++i];
    else { Console.Error.WriteLine($"Unknown option {args[i]}"); return 2; }
}
if (port == null) { Console.Error.WriteLine("--port=NAME is required"); return 2; }

const int Chunk = 128;
try
{
    using var serial = new SerialPort(port, 115200, Parity.None, 8, StopBits.One) { NewLine = "\n", ReadTimeout = 3000, WriteTimeout = 3000 };
    serial.Open();
    serial.DiscardInBuffer();

    string Request(string line)
    {
        serial.WriteLine(line);
        string reply;
        do reply = serial.ReadLine().Trim(); while (!reply.StartsWith("OK") && !reply.StartsWith("ERR"));
        if (!reply.StartsWith("OK")) throw new IOException($"The bootloader refused \"{line.Split(' ')[0]}\": {reply}");
        return reply.Substring(2).Trim();
    }

    if (identify)
        Console.WriteLine("Chip ID: 0x" + Request("$I"));

    if (erase)
    {
        Request("$E");
        Console.WriteLine("Flash erased");
    }

    if (writeFile != null)
    {
        var image = File.ReadAllBytes(writeFile);
        for (int offset = 0; offset < image.Length; offset += Chunk)
        {
            Request($"$W {offset} {Convert.ToHexString(image, offset, Math.Min(Chunk, image.Length - offset))}");
            Console.WriteLine($"Writing {Math.Min(offset + Chunk, image.Length) * 100L / image.Length}%");
        }
    }

    if (verifyFile != null)
    {
        var image = File.ReadAllBytes(verifyFile);
        for (int offset = 0; offset < image.Length; offset += Chunk)
        {
            int length = Math.Min(Chunk, image.Length - offset);
            if (!Convert.FromHexString(Request($"$R {offset} {length}")).SequenceEqual(image.Skip(offset).Take(length)))
                throw new IOException($"Verification failed at offset {offset}");
        }
        Console.WriteLine("Verification OK");
    }

    if (run)
    {
        Request("$G");
        Console.WriteLine("Application started");
    }
    return 0;
}
catch (Exception e)
{
    Console.WriteLine("Error: " + e.Message);
    return 1;
}
