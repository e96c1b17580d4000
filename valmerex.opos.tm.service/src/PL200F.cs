/*
 * A POS for .NET line display service object drives a 2-row by 20-column display over a serial
 * port. It keeps a character buffer and a per-cell attribute-command buffer; DisplayData merges
 * incoming cells into them and resends the whole screen, followed by the cursor position. Each
 * operation calls myOpen to configure and open the port, writes command bytes through WriteHex,
 * and closes the port at the end. Open and CheckHealth send a query and take a reply starting with
 * "F" as the device answering. A list of viewport rectangles tracks created and destroyed windows
 * so the cursor can be offset to screen coordinates.
 */
using System;
using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;

namespace valmerex.opos.tm.service
{
    [ServiceObject(DeviceType.LineDisplay, "PL-200F", "valmerex PL-200F Service Object", 1, 12)]
    public class PL200F : LineDisplayBase
    {
        /// <summary>
        /// Created without settings; myOpen sets port name, speed, framing and parity on every
        /// open.
        /// </summary>
        private SerialPort serial;

        /// <summary>
        /// These sizes fix the buffer dimensions, the single screen mode and the full-screen
        /// viewport entry.
        /// </summary>
        private static int valmerexRows = 2;
        private static int valmerexCols = 20;

        /// <summary>
        /// True when the last DisplayData batch held any blinking cell; the blink-rate handler
        /// redraws only in that case.
        /// </summary>
        private bool bBlink;

        /// <summary>
        /// One single-character string per cell, written as text after that cell's attribute
        /// command.
        /// </summary>
        private string[,] astrText = new string[valmerexRows, valmerexCols];
        /// <summary>
        /// Hex attribute command per cell: "1f7200" for normal and blink modes, "1f7201" for
        /// reverse modes.
        /// </summary>
        private string[,] astrReverse = new string[valmerexRows, valmerexCols];
        /// <summary>
        /// Each entry is {viewportRow, viewportColumn, viewportHeight, viewportWidth, windowHeight,
        /// windowWidth}, indexed by window number.
        /// </summary>
        private List<int[]> viewPort = new List<int[]>();


        /// <summary>
        /// Result of the last CheckHealth; empty until the first check.
        /// </summary>
        private string MyHealthText = "";

        //========================================================
        // Constructor
        //--------------------------------------------------------
        public PL200F()
            : base()
        {
            Properties.CapBlink = DisplayBlink.All;
            Properties.CapReverse = DisplayReverse.Each;
            Properties.CapBlinkRate = true;
            Properties.CapCursorType = DisplayCursors.Underline;

            // Add SO Event Handler
            BlinkRateChangedEvent += new BlinkRateChangedEventHandler(valmerexLineDisplay_BlinkRateChangedEvent);
            CursorTypeChangedEvent += new CursorTypeChangedEventHandler(valmerexLineDisplay_CursorTypeChangedEvent);

            // Both buffers start as blanks with the normal attribute, so the first redraw sends
            // spaces for every cell not yet written.
            serial = new SerialPort();
            // Init Array
            for (int iRow = 0; iRow < valmerexRows; iRow++)
            {
                for (int iCol = 0; iCol < valmerexCols; iCol++)
                {
                    astrText[iRow, iCol] = " ";
                    astrReverse[iRow, iCol] = "1f7200";
                }
            }

            // Entry 0 stands for the full screen at origin 0,0, matching the window that exists
            // before any CreateWindow.
            viewPort.Add(new int[] { 0, 0, valmerexRows, valmerexCols, valmerexRows, valmerexCols });
        }

        protected override LineDisplayScreenMode[] LineDisplayScreenModes
        {
            get
            {
                // Only one mode is offered, built from the fixed column and row counts.
                return new LineDisplayScreenMode[] { new LineDisplayScreenMode(valmerexCols, valmerexRows, 0, 0) };
            }
        }

        public override int BlinkRate
        {
            get
            {
                // Returns 1000 whatever was set; the drawing code reads Properties.BlinkRate
                // instead.
                return 1000;
            }
        }

        protected override void DisplayData(Cell[] cells)
        {
            myOpen();

            // Reset so the flag reflects only this batch of cells.
            bBlink = false;

            foreach (Cell cell in cells)
            {
                // An attribute outside the four listed modes leaves the cell's previous command in
                // place.
                if (cell.Attribute.Equals(DisplayTextMode.Normal))
                {
                    astrReverse[cell.Row, cell.Column] = "1f7200";
                }
                else if (cell.Attribute.Equals(DisplayTextMode.Blink))
                {
                    bBlink = true;
                    astrReverse[cell.Row, cell.Column] = "1f7200";
                }
                else if (cell.Attribute.Equals(DisplayTextMode.Reverse))
                {
                    astrReverse[cell.Row, cell.Column] = "1f7201";
                }
                else if (cell.Attribute.Equals(DisplayTextMode.ReverseBlink))
                {
                    bBlink = true;
                    astrReverse[cell.Row, cell.Column] = "1f7201";
                }

                // Non-specified cells are stored as a space, so they blank out on the next redraw.
                if (cell.Type.Equals(CellType.Specified))
                {
                    astrText[cell.Row, cell.Column] = ((char)cell.Character).ToString();
                }
                else
                {
                    astrText[cell.Row, cell.Column] = " ";
                }
            }

            // Clear
            WriteHex("1f240101");

            // Blink
            if (bBlink)
            {
                // A rate of zero or below sends "1f4500" instead of an interval.
                int liBlinkInterval = Properties.BlinkRate;
                if (liBlinkInterval > 0)
                {
                    if (liBlinkInterval < 50)
                    {
                        liBlinkInterval = 50;
                    }
                    // Maps the rate in milliseconds to a byte count of 50 ms steps: 1000 ms gives
                    // 1000*20/1000 = 20 = "14" hex, and the 50 ms floor gives 1. Rates above 12750
                    // ms produce more than two hex digits, and HexToByte drops the odd last one.
                    string BlinkInterval = (liBlinkInterval * 20 / 1000).ToString("X");
                    if (BlinkInterval.Length == 1)
                    {
                        BlinkInterval = '0' + BlinkInterval;
                    }
                    WriteHex("1f45" + BlinkInterval);
                }
                else
                {
                    WriteHex("1f4500");
                }
            }
            else
            {
                WriteHex("1f4500");
            }

            // All 40 cells are resent row by row, each as its attribute command then its
            // character, so cells not in this batch keep their earlier content.
            for (int iRow = 0; iRow < valmerexRows; iRow++)
            {
                for (int iCol = 0; iCol < valmerexCols; iCol++)
                {
                    WriteHex(astrReverse[iRow, iCol]);
                    serial.Write(astrText[iRow, iCol]);
                }
            }
            // Cursor placement comes after the text so it is the last position sent before
            // closing.
            CursorControl();
            serial.Close();
        }


        /// <summary>
        /// Repeats DisplayData's clear, blink and redraw steps from the stored buffers, but does
        /// not reposition the cursor.
        /// </summary>
        private void valmerexLineDisplay_BlinkRateChangedEvent(object sender, EventArgs e)
        {
            if (bBlink)
            {
                // Clear
                myOpen();
                WriteHex("1f240101");

                int liBlinkInterval = Properties.BlinkRate;
                if (liBlinkInterval > 0)
                {
                    if (liBlinkInterval < 50)
                    {
                        liBlinkInterval = 50;
                    }
                    string BlinkInterval = (liBlinkInterval * 20 / 1000).ToString("X");
                    if (BlinkInterval.Length == 1)
                    {
                        BlinkInterval = '0' + BlinkInterval;
                    }
                    WriteHex("1f45" + BlinkInterval);
                }
                else
                {
                    WriteHex("1f4500");
                }

                for (int iRow = 0; iRow < valmerexRows; iRow++)
                {
                    for (int iCol = 0; iCol < valmerexCols; iCol++)
                    {
                        WriteHex(astrReverse[iRow, iCol]);
                        serial.Write(astrText[iRow, iCol]);
                    }
                }
                serial.Close();
            }
        }


        /// <summary>
        /// Reapplies the cursor at its current position with the new type.
        /// </summary>
        protected void valmerexLineDisplay_CursorTypeChangedEvent(object sender, EventArgs e)
        {
            myOpen();
            CursorControl();
            serial.Close();
        }

        public override void Open()
        {
            myOpen();
            // The query is sent and the reply read after a 500 ms wait; the port is closed before
            // base.Open runs.
            WriteHex("1bec");
            Thread.Sleep(500);
            string s = serial.ReadExisting();
            serial.Close();
            // An empty or other reply makes Open throw, so the device never becomes open.
            if (s.StartsWith("F"))
            {
                base.Open();
            }
            else
            {
                throw new PosControlException("Device is not valmerex LineDisplay.", ErrorCode.Failure);
            }
        }

        public override void CreateWindow(int viewportRow, int viewportColumn, int viewportHeight, int viewportWidth, int windowHeight, int windowWidth)
        {
            // Entries are appended in creation order, matching the window numbers the base class
            // assigns.
            viewPort.Add(new int[] { viewportRow, viewportColumn, viewportHeight, viewportWidth, windowHeight, windowWidth });

            base.CreateWindow(viewportRow, viewportColumn, viewportHeight, viewportWidth, windowHeight, windowWidth);
        }

        public override void DestroyWindow()
        {
            // CurrentWindow counts from 1 for created windows while index 0 holds the initial
            // full-screen view, so the entry for window n is at n.
            viewPort.RemoveAt(Properties.CurrentWindow);
            base.DestroyWindow();
        }

        public override string CheckHealthText
        {
            get
            {
                VerifyState(false, false);
                return MyHealthText;
            }
        }

        public override string CheckHealth(Microsoft.PointOfService.HealthCheckLevel level)
        {
            // VerifyState(true, true) requires the device to be claimed and enabled before the
            // check.
            VerifyState(true, true);
            myOpen();
            WriteHex("1bec");
            Thread.Sleep(500);
            string s = serial.ReadExisting();
            // The reply received is written back to the port before closing.
            serial.Write(s);
            serial.Close();
            if (s.StartsWith("F"))
            {
                MyHealthText = "Ok";
            }
            else
            {
                MyHealthText = "No Response";
            }

            return MyHealthText;
        }

        #region DirectIO

        public override DirectIOData DirectIO(int command, int data, object obj)
        {
            VerifyState(false, false);
            // No bytes are sent; the data and object passed in are returned as they came.
            return new DirectIOData(data, obj);
        }

        #endregion

        #region Private Method

        private void CursorControl()
        {
            // Screen positions are 1-based: cursor offset plus viewport origin plus 1. For
            // CursorRow 0, CursorColumn 5 in a viewport at row 1, column 10, row is 2 and column
            // 16, sent as "10" then "02" in hex.
            int ll_rows = Properties.CursorRow + 1 + viewPort[Properties.CurrentWindow][0];
            int ll_cols = Properties.CursorColumn + 1 + viewPort[Properties.CurrentWindow][1];

            string s_row = ll_rows.ToString("X");
            string s_col = ll_cols.ToString("X");
            if (s_row.Length == 1)
            {
                s_row = "0" + s_row;
            }
            if (s_col.Length == 1)
            {
                s_col = "0" + s_col;
            }
            WriteHex("1f24" + s_col + s_row);
            // "1f4300" is always written first; "1f4301" follows only for an underline cursor
            // whose column is within the viewport. With a viewport at column 0 and width 20,
            // columns 1 to 20 qualify.
            WriteHex("1f4300");
            if (Properties.CursorType == DisplayCursors.Underline)
            {
                if (ll_cols <= viewPort[Properties.CurrentWindow][1] + viewPort[Properties.CurrentWindow][3])
                {
                    WriteHex("1f4301");
                }
            }
        }

        /// <summary>
        /// Spaces are removed, then each pair of hex digits becomes one byte; an odd trailing digit
        /// is dropped and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        private byte[] HexToByte(string msg)
        {
            msg = msg.Replace(" ", "");
            byte[] comBuffer = new byte[msg.Length / 2];

            for (int i = 0; i + 1 < msg.Length; i += 2)
                comBuffer[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);

            return comBuffer;
        }

        void WriteHex(string msg)
        {
            byte[] comBuffer = HexToByte(msg);
            serial.Write(comBuffer, 0, comBuffer.Length);
        }

        void myOpen()
        {
            // Configuration is read again on every open, so changes take effect on the next
            // operation.
            string Parity = GetConfigurationProperty("Parity");
            string Stopbit = GetConfigurationProperty("StopBits");

            // A write or read that threw before the port was closed leaves it open; it is closed
            // here so that it can be set up again.
            serial.Close();

            // Text before the first "(" is the port name, so "COM3(PL-200F)" gives "COM3"; a "("
            // at position 0 leaves the whole path.
            if (this.DevicePath.IndexOf("(") > 0)
            {
                serial.PortName = this.DevicePath.Substring(0, this.DevicePath.IndexOf("("));
            }
            else
            {
                serial.PortName = this.DevicePath;
            }


            // int.Parse throws on a non-numeric configuration value, before the port is opened.
            serial.BaudRate = int.Parse(GetConfigurationProperty("BaudRate"));
            serial.DataBits = int.Parse(GetConfigurationProperty("DataBits"));

            // Any value other than those named falls back to one stop bit and no parity. A serial
            // port cannot take no stop bit, so "None" gives one stop bit too.
            if (Stopbit.Equals("None"))
            {
                serial.StopBits = StopBits.One;
            }
            else if (Stopbit.Equals("Two"))
            {
                serial.StopBits = StopBits.Two;
            }
            else
            {
                serial.StopBits = StopBits.One;
            }

            if (Parity.Equals("Even"))
            {
                serial.Parity = System.IO.Ports.Parity.Even;
            }
            else if (Parity.Equals("Odd"))
            {
                serial.Parity = System.IO.Ports.Parity.Odd;
            }
            else
            {
                serial.Parity = System.IO.Ports.Parity.None;
            }

            serial.Open();

            // Every caller writes right after this 200 ms pause.
            Thread.Sleep(200);
        }
        #endregion
    }
}
