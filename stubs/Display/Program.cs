// STAND-IN for the display on a serial line: see DisplayStandIn.cs.
// Usage: VfdDisplay [PORTLINK] [IMAGEFILE]   (defaults: /dev/ttyUSB90, bootloader-image.bin)
using System;
using System.Linq;

namespace VfdDisplay
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            DisplayStandIn display = new DisplayStandIn { ImageFile = args.Length > 1 ? args[1] : "bootloader-image.bin" };
            using (Pty pty = new Pty(args.Length > 0 ? args[0] : "/dev/ttyUSB90"))
            {
                display.Reply += pty.Write;
                pty.Received += data =>
                {
                    display.Receive(data);
                    lock (display)
                    {
                        Console.WriteLine("<< " + string.Join(" ", data.Select(b => b.ToString("X2"))));
                        Console.WriteLine("+--------------------+");
                        Console.WriteLine("|" + display.Line(0) + "|");
                        Console.WriteLine("|" + display.Line(1) + "|  cursor " + (display.CursorRow + 1) + "," + (display.CursorColumn + 1) + (display.CursorOn ? " on" : " off") + (display.InBootloader ? "  [bootloader]" : ""));
                        Console.WriteLine("+--------------------+");
                    }
                };
                display.Reply += data => Console.WriteLine(">> " + string.Join(" ", data.Select(b => b.ToString("X2"))));
                Console.WriteLine("Display stand-in on " + pty.PortName + "; Ctrl+C ends it.");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
