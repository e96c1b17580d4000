// STAND-IN for the display itself (a 2 x 20 vacuum fluorescent customer display): it keeps the
// screen, the stored settings and the firmware written through the serial bootloader, and answers
// the commands that the VFD tool and PL200F send. What it answers follows from what it was sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VfdDisplay
{
    public class DisplayStandIn
    {
        public const int Rows = 2, Columns = 20, SettingsLength = 65;

        readonly char[,] screen = new char[Rows, Columns];
        readonly bool[,] reversedCells = new bool[Rows, Columns];
        readonly List<byte> input = new List<byte>();
        readonly List<byte> received = new List<byte>();
        readonly byte[] flash = new byte[0x20000];
        bool reverse, takingSettings;
        int imageStart = -1, imageEnd;

        public int CursorRow { get; private set; }
        public int CursorColumn { get; private set; }
        public bool CursorOn { get; private set; }
        public int BlinkInterval { get; private set; }
        public bool InBootloader { get; private set; }
        public byte[] Settings { get; private set; }

        /// <summary>Where the bootloader's image is written when it is left with 'Q' (none: not written).</summary>
        public string ImageFile { get; set; }

        /// <summary>Bytes that the display sends back.</summary>
        public event Action<byte[]> Reply;

        public DisplayStandIn()
        {
            Clear();
            // Factory defaults: 9600 and EPSON, font 0, and the two welcome messages.
            List<byte> defaults = new List<byte> { 0x01, 0x00, 0x00 };
            defaults.AddRange(Encoding.ASCII.GetBytes("VFD Display PL-200F "));
            defaults.Add(0x00);
            defaults.AddRange(Encoding.ASCII.GetBytes("* Thank You - Wish You Have A Nice Day *"));
            defaults.Add(0x00);
            Settings = defaults.ToArray();
            for (int i = 0; i < flash.Length; i++) flash[i] = 0xFF;
        }

        public byte[] ReceivedBytes
        {
            get { lock (input) return received.ToArray(); }
        }

        /// <summary>The bytes written through the bootloader, from the lowest to the highest address written.</summary>
        public byte[] WrittenImage
        {
            get
            {
                lock (input)
                {
                    if (imageStart < 0) return new byte[0];
                    byte[] image = new byte[imageEnd - imageStart];
                    Array.Copy(flash, imageStart, image, 0, image.Length);
                    return image;
                }
            }
        }

        public string Line(int row)
        {
            lock (input)
            {
                StringBuilder line = new StringBuilder();
                for (int column = 0; column < Columns; column++) line.Append(screen[row, column]);
                return line.ToString();
            }
        }

        public bool Reversed(int row, int column)
        {
            lock (input) return reversedCells[row, column];
        }

        public void Receive(byte[] data)
        {
            lock (input)
            {
                received.AddRange(data);
                input.AddRange(data);
                while (input.Count > 0)
                {
                    int used = InBootloader ? Bootloader() : takingSettings ? TakeSettings() : Command();
                    if (used == 0) break;
                    input.RemoveRange(0, used);
                }
            }
        }

        void Send(params byte[] data)
        {
            if (Reply != null) Reply(data);
        }

        void Clear()
        {
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                {
                    screen[row, column] = ' ';
                    reversedCells[row, column] = false;
                }
            CursorRow = 0;
            CursorColumn = 0;
        }

        // Each of these returns how many input bytes it used, or 0 when a command is not whole yet.
        int Command()
        {
            byte b = input[0];
            if (b == 0x1B)
            {
                if (input.Count < 2) return 0;
                switch (input[1])
                {
                    case 0xEB: Clear(); break;
                    case 0xEC: Send(Encoding.ASCII.GetBytes("F")); break;
                    case 0xEE: Send(Settings); break;
                    case 0xEF: takingSettings = true; Send(0x11); break;
                    case 0xE9: InBootloader = true; Send(0xFC); break;
                }
                return 2;
            }
            if (b == 0x1F)
            {
                if (input.Count < 2) return 0;
                int length = input[1] == 0x24 ? 4 : 3;
                if (input.Count < length) return 0;
                switch (input[1])
                {
                    case 0x24:
                        CursorColumn = Math.Min(Math.Max(input[2] - 1, 0), Columns - 1);
                        CursorRow = Math.Min(Math.Max(input[3] - 1, 0), Rows - 1);
                        break;
                    case 0x45: BlinkInterval = input[2]; break;
                    case 0x72: reverse = input[2] == 0x01; break;
                    case 0x43: CursorOn = input[2] == 0x01; break;
                    default: return 2;
                }
                return length;
            }
            if (b >= 0x20)
            {
                screen[CursorRow, CursorColumn] = (char)b;
                reversedCells[CursorRow, CursorColumn] = reverse;
                if (++CursorColumn == Columns)
                {
                    CursorColumn = 0;
                    CursorRow = (CursorRow + 1) % Rows;
                }
            }
            return 1;
        }

        int TakeSettings()
        {
            if (input.Count < SettingsLength) return 0;
            Settings = input.GetRange(0, SettingsLength).ToArray();
            takingSettings = false;
            return SettingsLength;
        }

        int Bootloader()
        {
            switch ((char)input[0])
            {
                case (char)0xFC:
                    Send(0xFC);
                    return 1;
                case 'E':
                    if (input.Count < 5) return 0;
                    int erase = Address();
                    for (int i = 0; i < 0x400; i++) flash[erase + i] = 0xFF;
                    Send(0xFC);
                    return 5;
                case 'W':
                    if (input.Count < 6 || input.Count < 6 + input[5]) return 0;
                    int address = Address(), length = input[5];
                    input.CopyTo(6, flash, address, length);
                    if (imageStart < 0 || address < imageStart) imageStart = address;
                    imageEnd = Math.Max(imageEnd, address + length);
                    Send(0xFC);
                    return 6 + length;
                case 'Q':
                    InBootloader = false;
                    if (ImageFile != null) File.WriteAllBytes(ImageFile, WrittenImage);
                    return 1;
            }
            return 1;
        }

        int Address()
        {
            return (input[1] << 24) | (input[2] << 16) | (input[3] << 8) | input[4];
        }
    }
}
