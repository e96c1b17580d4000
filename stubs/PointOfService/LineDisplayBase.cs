// STAND-IN for the POS for .NET base class of line display service objects (see PointOfService.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.PointOfService.BaseServiceObjects
{
    public class LineDisplayProperties
    {
        public DisplayBlink CapBlink { get; set; }
        public DisplayReverse CapReverse { get; set; }
        public bool CapBlinkRate { get; set; }
        public DisplayCursors CapCursorType { get; set; }
        public int BlinkRate { get; set; }
        public int CursorRow { get; set; }
        public int CursorColumn { get; set; }
        public int CurrentWindow { get; set; }
        public DisplayCursors CursorType { get; set; }
    }

    public abstract class LineDisplayBase
    {
        // Window 0 is the whole device; each entry is { viewport row, viewport column, height, width }.
        private readonly List<int[]> windows = new List<int[]>();
        private readonly Dictionary<string, string> configuration = new Dictionary<string, string>();
        private bool open, claimed, enabled;

        protected LineDisplayBase()
        {
            Properties = new LineDisplayProperties();
        }

        protected LineDisplayProperties Properties { get; private set; }

        public string DevicePath { get; set; }

        public event BlinkRateChangedEventHandler BlinkRateChangedEvent;

        public event CursorTypeChangedEventHandler CursorTypeChangedEvent;

        protected abstract LineDisplayScreenMode[] LineDisplayScreenModes { get; }

        protected abstract void DisplayData(Cell[] cells);

        public abstract string CheckHealth(HealthCheckLevel level);

        public abstract DirectIOData DirectIO(int command, int data, object obj);

        public virtual string CheckHealthText
        {
            get { return ""; }
        }

        public virtual int BlinkRate
        {
            get { return Properties.BlinkRate; }
            set
            {
                Properties.BlinkRate = value;
                if (BlinkRateChangedEvent != null) BlinkRateChangedEvent(this, EventArgs.Empty);
            }
        }

        public DisplayCursors CursorType
        {
            get { return Properties.CursorType; }
            set
            {
                Properties.CursorType = value;
                if (CursorTypeChangedEvent != null) CursorTypeChangedEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>Host side: a Property of the device's configuration entry.</summary>
        public void SetConfigurationProperty(string name, string value)
        {
            configuration[name] = value;
        }

        protected string GetConfigurationProperty(string name)
        {
            string value;
            return configuration.TryGetValue(name, out value) ? value : null;
        }

        public virtual void Open()
        {
            LineDisplayScreenMode mode = LineDisplayScreenModes[0];
            windows.Clear();
            windows.Add(new int[] { 0, 0, mode.Rows, mode.Columns });
            Properties.CurrentWindow = 0;
            // The service object's own BlinkRate is the rate in force until one is set.
            Properties.BlinkRate = BlinkRate;
            open = true;
        }

        /// <summary>
        /// In POS for .NET, Claim waits up to the timeout for exclusive access and throws when it
        /// cannot get it. This stub ignores the timeout and claims at once whenever the device is
        /// open.
        /// </summary>
        public void Claim(int timeout)
        {
            VerifyState(false, false);
            claimed = true;
        }

        public bool DeviceEnabled
        {
            get { return enabled; }
            set
            {
                VerifyState(true, false);
                enabled = value;
            }
        }

        protected void VerifyState(bool mustBeClaimed, bool mustBeEnabled)
        {
            if (!open) throw new PosControlException("The device is closed.", ErrorCode.Closed);
            if (mustBeClaimed && !claimed) throw new PosControlException("The device is not claimed.", ErrorCode.NotClaimed);
            if (mustBeEnabled && !enabled) throw new PosControlException("The device is not enabled.", ErrorCode.Disabled);
        }

        public virtual void CreateWindow(int viewportRow, int viewportColumn, int viewportHeight, int viewportWidth, int windowHeight, int windowWidth)
        {
            VerifyState(true, true);
            windows.Add(new int[] { viewportRow, viewportColumn, viewportHeight, viewportWidth });
            Properties.CurrentWindow = windows.Count - 1;
            Properties.CursorRow = 0;
            Properties.CursorColumn = 0;
        }

        public virtual void DestroyWindow()
        {
            VerifyState(true, true);
            windows.RemoveAt(Properties.CurrentWindow);
            Properties.CurrentWindow = 0;
            Properties.CursorRow = 0;
            Properties.CursorColumn = 0;
        }

        /// <summary>Writes the text at the cursor of the current window, wrapping at its edges, and
        /// leaves the cursor after it.</summary>
        public void DisplayText(string data, DisplayTextMode attribute)
        {
            VerifyState(true, true);
            int[] window = windows[Properties.CurrentWindow];
            Cell[] cells = new Cell[data.Length];
            int row = Properties.CursorRow, column = Properties.CursorColumn;
            for (int i = 0; i < data.Length; i++)
            {
                cells[i] = new Cell { Row = window[0] + row, Column = window[1] + column, Character = data[i], Type = CellType.Specified, Attribute = attribute };
                if (++column == window[3])
                {
                    column = 0;
                    row = (row + 1) % window[2];
                }
            }
            Properties.CursorRow = row;
            Properties.CursorColumn = column;
            DisplayData(cells);
        }

        /// <summary>Blanks the current window and moves the cursor to its first position.</summary>
        public void ClearText()
        {
            VerifyState(true, true);
            int[] window = windows[Properties.CurrentWindow];
            Properties.CursorRow = 0;
            Properties.CursorColumn = 0;
            DisplayData(Enumerable.Range(0, window[2] * window[3])
                .Select(i => new Cell { Row = window[0] + i / window[3], Column = window[1] + i % window[3], Type = CellType.Blank })
                .ToArray());
        }
    }
}
