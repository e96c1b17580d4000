// STAND-IN for the POS for .NET host library (Microsoft.PointOfService), which no registry reached
// here serves. It holds only what PL200F and its example call, written from those callers, and
// does the host's share: the open, claimed and enabled state, turning text into cells, the cursor,
// the windows, and the change events.
using System;

namespace Microsoft.PointOfService
{
    public enum DeviceType { LineDisplay }

    public enum ErrorCode { Closed, NotClaimed, Disabled, Failure }

    public enum HealthCheckLevel { Internal }

    public enum CellType { Blank, Specified }

    public enum DisplayTextMode { Normal, Blink, Reverse, ReverseBlink }

    public enum DisplayBlink { None, All }

    public enum DisplayReverse { None, Each }

    public enum DisplayCursors { None, Underline }

    public delegate void BlinkRateChangedEventHandler(object sender, EventArgs e);

    public delegate void CursorTypeChangedEventHandler(object sender, EventArgs e);

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceObjectAttribute : Attribute
    {
        public ServiceObjectAttribute(DeviceType deviceType, string name, string description, int majorVersion, int minorVersion)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class PosControlException : Exception
    {
        public PosControlException(string message, ErrorCode errorCode) : base(message)
        {
        }
    }

    public struct DirectIOData
    {
        public DirectIOData(int data, object obj) : this()
        {
            Data = data;
            Object = obj;
        }

        public int Data { get; private set; }
        public object Object { get; private set; }
    }

    public class LineDisplayScreenMode
    {
        public LineDisplayScreenMode(int columns, int rows, int dotHeight, int dotWidth)
        {
            Columns = columns;
            Rows = rows;
        }

        public int Columns { get; private set; }
        public int Rows { get; private set; }
    }

    /// <summary>One character position of the device, counted from 0.</summary>
    public class Cell
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public int Character { get; set; }
        public CellType Type { get; set; }
        public DisplayTextMode Attribute { get; set; }
    }
}
