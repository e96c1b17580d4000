using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.PointOfService;
using valmerex.opos.tm.service;
using VfdDisplay;
using Xunit;

namespace Tests
{
    public class PL200FTests : IDisposable
    {
        /// <summary>
        /// The display, the loopback and the configuration written by the example test all use this
        /// one link name, so they meet on the same port.
        /// </summary>
        const string PortName = "/dev/ttyUSB95";
        Display display = new Display(PortName);

        public void Dispose()
        {
            display.Dispose();
        }

        /// <summary>A PL200F on portName, opened, claimed and enabled as a host does.</summary>
        static PL200F Enabled(string portName)
        {
            PL200F display = new PL200F();
            display.DevicePath = portName;
            display.SetConfigurationProperty("BaudRate", "9600");
            display.SetConfigurationProperty("DataBits", "8");
            display.SetConfigurationProperty("StopBits", "One");
            display.SetConfigurationProperty("Parity", "None");
            // These calls must come in this order: the base class refuses Claim before Open and
            // refuses enabling before Claim, and DisplayText and the window calls refuse a device
            // that is not enabled.
            display.Open();
            display.Claim(1000);
            display.DeviceEnabled = true;
            return display;
        }

        /// <summary>Puts a loopback, which answers what it was sent, in the display's place.</summary>
        Pty Loopback()
        {
            // The display gives up the port name first, so that the new pseudo-terminal can take
            // the link. Registering Write on Received sends every byte written to the port
            // straight back.
            display.Dispose();
            Pty loopback = new Pty(PortName);
            loopback.Received += loopback.Write;
            return loopback;
        }

        [Fact]
        public void OpenAcceptsOnlyADisplayThatAnswers()
        {
            Enabled(PortName);
            display.Settle();
            Assert.Equal("1B EC", display.Received);
            using (Loopback())
            {
                // On the loopback, the service object reads back its own 1B EC instead of the 'F',
                // and opening fails with this message.
                PosControlException e = Assert.Throws<PosControlException>(() => Enabled(PortName));
                Assert.Equal("Device is not valmerex LineDisplay.", e.Message);
            }
        }

        [Fact]
        public void DisplayTextShowsAtTheCursorWithItsAttribute()
        {
            PL200F so = Enabled(PortName);
            so.DisplayText("Hi", DisplayTextMode.Normal);
            display.Settle();
            Assert.Equal("Hi".PadRight(20), display.Screen.Line(0));
            Assert.Equal(0, display.Screen.BlinkInterval);

            so.BlinkRate = 1000;
            so.DisplayText("B", DisplayTextMode.Blink);
            display.Settle();
            // The asserts expect a BlinkRate of 1000 to reach the display as 0x14 (20), and in the
            // next test a rate of 500 as 0x0A (10).
            Assert.Equal(0x14, display.Screen.BlinkInterval);

            so.DisplayText("R", DisplayTextMode.Reverse);
            display.Settle();
            Assert.Equal("HiBR".PadRight(20), display.Screen.Line(0));
            // In the display's command set, 1F 72 01 turns reverse on and 1F 72 00 turns it off.
            // So only 'R' (0x52) at column 3 is stored reversed, while 'B' at column 2 is not.
            Assert.True(display.Screen.Reversed(0, 3));
            Assert.False(display.Screen.Reversed(0, 2));
            Assert.Contains("1F 72 01 52 1F 72 00 20", display.Received);
            // The display counts cursor positions from 0, so column 4 is just after "HiBR".
            Assert.Equal(0, display.Screen.CursorRow);
            Assert.Equal(4, display.Screen.CursorColumn);
        }

        [Fact]
        public void ChangesOfBlinkRateAndCursorTypeReachTheDisplay()
        {
            PL200F so = Enabled(PortName);
            so.DisplayText("Sale", DisplayTextMode.Blink);
            display.Settle();
            Assert.Equal(0x14, display.Screen.BlinkInterval);
            // The new rate is sent on its own, with no new text, and the text already shown stays
            // as it was.
            so.BlinkRate = 500;
            display.Settle();
            Assert.Equal(0x0A, display.Screen.BlinkInterval);
            Assert.Equal("Sale".PadRight(20), display.Screen.Line(0));

            // Underline turns the display's cursor on, and None turns it off.
            so.CursorType = DisplayCursors.Underline;
            display.Settle();
            Assert.True(display.Screen.CursorOn);
            so.CursorType = DisplayCursors.None;
            display.Settle();
            Assert.False(display.Screen.CursorOn);
        }

        [Fact]
        public void TextLandsInTheCurrentWindow()
        {
            PL200F so = Enabled(PortName);
            // The viewport is row 1, column 5, height 1, width 10. The base class offsets each
            // cell by the viewport origin, so "W" lands at screen row 1, column 5, and the
            // display's cursor then stands at 1, 6.
            so.CreateWindow(1, 5, 1, 10, 1, 10);
            so.DisplayText("W", DisplayTextMode.Normal);
            display.Settle();
            Assert.Equal("     W".PadRight(20), display.Screen.Line(1));
            Assert.Equal(1, display.Screen.CursorRow);
            Assert.Equal(6, display.Screen.CursorColumn);

            // DestroyWindow falls back to window 0, which is the whole device, with the cursor at
            // 0, 0, so "D" goes to the top-left corner.
            so.DestroyWindow();
            so.DisplayText("D", DisplayTextMode.Normal);
            display.Settle();
            Assert.Equal("D".PadRight(20), display.Screen.Line(0));
            Assert.Equal(0, display.Screen.CursorRow);
            Assert.Equal(1, display.Screen.CursorColumn);
        }

        [Fact]
        public void CheckHealthTellsWhetherTheDisplayAnswers()
        {
            PL200F so = Enabled(PortName);
            Assert.Equal("Ok", so.CheckHealth(HealthCheckLevel.Internal));
            Assert.Equal("Ok", so.CheckHealthText);
            using (Loopback())
            {
                Assert.Equal("No Response", so.CheckHealth(HealthCheckLevel.Internal));
                Assert.Equal("No Response", so.CheckHealthText);
            }
        }

        [Fact]
        public void DirectIOGivesBackWhatItWasGiven()
        {
            object data = new object();
            // DirectIO must hand back its number unchanged and the very same object instance.
            DirectIOData answer = Enabled(PortName).DirectIO(1, 42, data);
            Assert.Equal(42, answer.Data);
            Assert.Same(data, answer.Object);
        }

        [Fact]
        public void TheExampleShowsItsTextOnTheDeviceThatSetupPOSWrote()
        {
            string file = Path.Combine(Path.GetTempPath(), "pos-example.xml");
            // Deleting the file first makes SetupPOS start with no configuration, so the device
            // added here is the only one.
            File.Delete(file);
            SetupPOS.Global.strConfigurationXml = file;
            // The main form is built and discarded before Global_init. In SetupPOSTests, starting
            // that form is what writes an empty configuration file.
            new SetupPOS.FormMain().Dispose();
            SetupPOS.Global.Global_init();
            SetupPOS.Global.strLogicalName = "Counter1";
            // The port list must already hold the display's link, which the field initializer made
            // before this test runs; otherwise IndexOf gives -1.
            SetupPOS.Global.iPortName = Array.IndexOf(SetupPOS.Global.strAryPortName, PortName);
            SetupPOS.Global.strUIState = "Add";
            using (SetupPOS.ConnectionAndSettings connection = new SetupPOS.ConnectionAndSettings())
            {
                connection.Show();
                // Finish in the Add state writes the device to the file under the logical name
                // Counter1.
                Ui.Click(connection, "btnFinish");
            }

            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The example takes the configuration file, the logical name and the text. It must
            // exit with 0, show the text on the first line, and print only its health check
            // result.
            Assert.Equal(0, valmerex.opos.tm.example.Program.Main(new[] { file, "Counter1", "Welcome" }));
            display.Settle();
            Assert.StartsWith("Welcome", display.Screen.Line(0));
            Assert.Equal("CheckHealth: Ok", output.ToString().Trim());
        }
    }
}
