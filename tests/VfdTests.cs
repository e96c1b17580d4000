/*
 * Tests of the VFD settings form, run against a DisplayStandIn on a pseudo-terminal. Each test
 * gets a fresh instance, so the port and form are created anew and the constructor selects the
 * port. Buttons are clicked through Ui, and the tests check the resulting message boxes, the
 * form's fields, the bytes the display received and its stored settings. Upgrade tests go through
 * the file dialog and check the written image.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VfdDisplay;
using Xunit;

namespace Tests
{
    public class VfdTests : IDisposable
    {
        const string PortName = "/dev/ttyUSB91";
        /// <summary>
        /// Field initializers run in order, so the port exists before the form is built and can
        /// appear in its device list.
        /// </summary>
        readonly Display display = new Display(PortName);
        readonly VFD.VFD form = new VFD.VFD();

        public VfdTests()
        {
            form.Show();
            // Lets messages queued by showing the form be handled before the port is chosen.
            Application.DoEvents();
            Combo("cboDevice").SelectedItem = PortName;
        }

        public void Dispose()
        {
            form.Dispose();
            display.Dispose();
        }

        ComboBox Combo(string name)
        {
            return Ui.Get<ComboBox>(form, name);
        }

        TextBox Text(string name)
        {
            return Ui.Get<TextBox>(form, name);
        }

        /// <summary>Opens the Device list, which reads the ports again, and picks portName.</summary>
        void SelectPort(string portName)
        {
            // OnDropDown is protected, so it is invoked by reflection. The new port must be listed
            // before SelectedItem can pick it.
            typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Combo("cboDevice"), new object[] { EventArgs.Empty });
            Combo("cboDevice").SelectedItem = portName;
        }

        static string Hex(string text)
        {
            // For "AB" this gives "41 42", matching the format of Display.Received.
            return BitConverter.ToString(Encoding.ASCII.GetBytes(text)).Replace("-", " ");
        }

        [Fact]
        public void StartListsThePortsWithTheDefaults()
        {
            Assert.Contains(PortName, Combo("cboDevice").Items.Cast<string>());
            Assert.Equal("9600,n,8,1(Default)", Combo("cboBaudRate").Text);
            Assert.Equal("EPSON(Default)", Combo("cboCommandMode").Text);
            Assert.Equal(0, Combo("cboFont").SelectedIndex);

            Combo("cboBaudRate").SelectedIndex = 1;
            // Choosing a speed in one speed list also selects the same index in cboBaudRate2.
            Assert.Equal(1, Combo("cboBaudRate2").SelectedIndex);
            Combo("cboCommandMode").SelectedIndex = 4;
            Combo("cboFont").SelectedIndex = 3;

            // The second port exists only inside this block, long enough for the reread list to
            // include it.
            using (new Display("/dev/ttyUSB92"))
            {
                SelectPort("/dev/ttyUSB92");
                Assert.Equal("/dev/ttyUSB92", Combo("cboDevice").SelectedItem);
            }
            // Reading the ports again keeps the chosen settings.
            Assert.Equal(new[] { 1, 4, 3 }, new[] { Combo("cboBaudRate").SelectedIndex, Combo("cboCommandMode").SelectedIndex, Combo("cboFont").SelectedIndex });
        }

        [Fact]
        public void ClearBlanksTheScreen()
        {
            // "Hello" goes straight into the screen, not through the port. It still shows up in
            // Received, and the clear must blank it.
            display.Screen.Receive(Encoding.ASCII.GetBytes("Hello"));
            // An empty list means no message box appeared.
            Assert.Empty(Ui.Answering(() => Ui.Click(form, "btnClear")));
            Assert.Equal(new string(' ', 20), display.Screen.Line(0));
            Assert.Equal("48 65 6C 6C 6F 1B EC 1B EB", display.Received);
        }

        [Fact]
        public void SendShowsTheTextWithHexBytesPaddedTo40()
        {
            Text("txtSendToVFD").Text = "AB0x4142hC";
            Assert.Empty(Ui.Answering(() => Ui.Click(form, "btnSend")));
            Assert.Equal("ABABC".PadRight(20), display.Screen.Line(0));
            Assert.Equal(new string(' ', 20), display.Screen.Line(1));
            // 42 bytes: the two leading bytes a click writes, plus the 40 padded characters.
            Assert.Equal(2 + 40, display.Screen.ReceivedBytes.Length);
        }

        [Fact]
        public void ResetDefaultWritesTheFactorySettings()
        {
            Text("txtWelcomeMsg1").Text = "Shop";
            Text("txtWelcomeMsg2").Text = "Thanks";
            // Saving non-default messages first makes the reset observable. The next line checks
            // that the settings really differ from a new DisplayStandIn's.
            Ui.Answering(() => Ui.Click(form, "btnSaveToVFD"));
            Assert.NotEqual(new DisplayStandIn().Settings, display.Screen.Settings);

            Assert.Equal(new[] { "Reset Ok, Please Power On to Take Effect." }, Ui.Answering(() => Ui.Click(form, "btnResetDefault")));
            Assert.Equal(new DisplayStandIn().Settings, display.Screen.Settings);
            Assert.Equal("VFD Display PL-200F ", Text("txtWelcomeMsg1").Text);
            Assert.Equal("* Thank You - Wish You Have A Nice Day *", Text("txtWelcomeMsg2").Text);
        }

        [Fact]
        public void SaveWritesSpeedModeFontAndMessages()
        {
            Combo("cboBaudRate2").SelectedIndex = 1;
            Combo("cboCommandMode").SelectedIndex = 4;
            Combo("cboFont").SelectedIndex = 3;
            Text("txtWelcomeMsg1").Text = "Shop 0x41h";
            Text("txtWelcomeMsg2").Text = "Thanks";
            Assert.Equal(new[] { "Save Ok, Please Power On to Take Effect." }, Ui.Answering(() => Ui.Click(form, "btnSaveToVFD")));
            // Message 1 has 0x41h turned into 'A' and is padded to 20; message 2 is padded to 40.
            // Each message is followed by a zero byte after the three leading bytes.
            Assert.Equal("14 03 00 " + Hex("Shop A".PadRight(20)) + " 00 " + Hex("Thanks".PadRight(40)) + " 00",
                BitConverter.ToString(display.Screen.Settings).Replace("-", " "));

            // An empty message is still saved, as 20 spaces.
            Text("txtWelcomeMsg1").Text = "";
            Ui.Answering(() => Ui.Click(form, "btnSaveToVFD"));
            Assert.Equal("14 03 00 " + Hex(new string(' ', 20)) + " 00 " + Hex("Thanks".PadRight(40)) + " 00",
                BitConverter.ToString(display.Screen.Settings).Replace("-", " "));
        }

        [Fact]
        public void ReadFillsTheFormWithTheCodePageOfTheStoredFont()
        {
            Combo("cboBaudRate2").SelectedIndex = 1;
            Combo("cboCommandMode").SelectedIndex = 7;
            Combo("cboFont").SelectedIndex = 16;
            Text("txtWelcomeMsg1").Text = "0x80h";
            Text("txtWelcomeMsg2").Text = "Bye";
            Ui.Answering(() => Ui.Click(form, "btnSaveToVFD"));
            // Clearing the form first proves that the values below come from the device. The speed
            // saved through cboBaudRate2 reads back into cboBaudRate.
            Combo("cboBaudRate").SelectedIndex = 0;
            Combo("cboCommandMode").SelectedIndex = 0;
            Combo("cboFont").SelectedIndex = 0;
            Text("txtWelcomeMsg1").Text = "";
            Text("txtWelcomeMsg2").Text = "";

            Assert.Empty(Ui.Answering(() => Ui.Click(form, "btnReadFromVFD")));
            Assert.Equal(1, Combo("cboBaudRate").SelectedIndex);
            Assert.Equal(7, Combo("cboCommandMode").SelectedIndex);
            Assert.Equal(16, Combo("cboFont").SelectedIndex);
            // Byte 0x80 reads back as U+0391, so the message is decoded with the code page of font
            // 16 rather than as ASCII.
            Assert.Equal("\u0391".PadRight(20), Text("txtWelcomeMsg1").Text);
            Assert.Equal("Bye".PadRight(40), Text("txtWelcomeMsg2").Text);
        }

        [Fact]
        public void UpgradeByComPortWritesTheFileThroughTheBootloader()
        {
            byte[] firmware = new byte[300];
            // A fixed seed keeps the firmware bytes the same on every run.
            new Random(1).NextBytes(firmware);
            string file = Path.Combine(Path.GetTempPath(), "vfd-firmware.hex");
            File.WriteAllBytes(file, firmware);

            Assert.Equal(new[] { "Upgrade OK" }, Ui.Answering(() => Ui.Click(form, "btnUpgradeByCOMPort"), dialog: Ui.Get<OpenFileDialog>(form, "openFileDialog1"), fileName: file));
            // The expected image is the 300 file bytes followed by zeros up to 384 bytes.
            Array.Resize(ref firmware, 384);
            Assert.Equal(firmware, display.Screen.WrittenImage);
            Assert.StartsWith("1B E9 FC 45 00 00 A0 00 45 00 00 A4 00", display.Received);
            // After the upgrade, the screen is no longer in its bootloader state.
            Assert.False(display.Screen.InBootloader);
        }

        [Fact]
        public void WrongInputShowsItsErrorAndSendsNothing()
        {
            Text("txtSendToVFD").Text = new string('x', 41);
            Assert.Equal(new[] { "Send To VFD : Total length is over 40 characters" }, Ui.Answering(() => Ui.Click(form, "btnSend")));
            Text("txtSendToVFD").Text = "0x41";
            Assert.Equal(new[] { "\"0x\" should pair with \"h\"" }, Ui.Answering(() => Ui.Click(form, "btnSend")));
            // Each rejected click still wrote one two-byte pair, so two clicks left exactly two
            // pairs and nothing else.
            Assert.Equal("1B EC 1B EC", display.Received);

            Text("txtWelcomeMsg2").Text = new string('x', 41);
            Assert.Equal(new[] { "Welcome Message 2 : Total length is over 40 characters" }, Ui.Answering(() => Ui.Click(form, "btnSaveToVFD")));
            // The rejected save wrote nothing more and left the stored settings as a new display
            // has them.
            Assert.Equal("1B EC 1B EC", display.Received);
            Assert.Equal(new DisplayStandIn().Settings, display.Screen.Settings);
        }

        [Fact]
        public void DevicesThatDoNotAnswerAsExpectedAreRefused()
        {
            // A loopback: what it answers is what it was sent.
            using (Pty loopback = new Pty("/dev/ttyUSB93"))
            {
                string received = "";
                // Handlers run in the order they were added, so each chunk is recorded before it
                // is echoed. The form stops after its first pair.
                loopback.Received += data => received += BitConverter.ToString(data) + " ";
                loopback.Received += loopback.Write;
                SelectPort("/dev/ttyUSB93");
                Assert.Equal(new[] { "Device does not response or is not valmerex LineDisplay." }, Ui.Answering(() => Ui.Click(form, "btnClear")));
                Assert.Equal("1B-EC ", received);
            }
            using (Pty other = new Pty("/dev/ttyUSB93"))
            {
                // Answers the check, but not the settings request, as the display does; the
                // settings that Read asks for start with one byte, and the rest comes 4 s later.
                other.Received += data =>
                {
                    // Answers 'F' when the second byte is 0xEC and 0x13 otherwise. A request whose
                    // second byte is 0xEE gets 64 more bytes only after 4 s, which the form does
                    // not wait for.
                    other.Write(data[1] == 0xEC ? new byte[] { (byte)'F' } : new byte[] { 0x13 });
                    if (data[1] == 0xEE)
                        ThreadPool.QueueUserWorkItem(state => { Thread.Sleep(4000); other.Write(new byte[64]); });
                };
                SelectPort("/dev/ttyUSB93");
                Assert.Equal(new[] { "Reset ACK Error." }, Ui.Answering(() => Ui.Click(form, "btnResetDefault")));
                Assert.Equal(new[] { "The operation has timed out." }, Ui.Answering(() => Ui.Click(form, "btnReadFromVFD")));
            }
        }

        string[] Upgrade(byte[] firmware)
        {
            string file = Path.Combine(Path.GetTempPath(), "vfd-usb-firmware.hex");
            File.WriteAllBytes(file, firmware);
            // Deleting any earlier image first means only this upgrade can create the file;
            // File.Delete does nothing when the file is absent.
            File.Delete("usb-image.bin");
            return Ui.Answering(() => Ui.Click(form, "btnUpgradeByUSB"), dialog: Ui.Get<OpenFileDialog>(form, "openFileDialog1"), fileName: file).ToArray();
        }

        [Fact]
        public void UpgradeByUsbDownloadsTheFileBlockByBlock()
        {
            byte[] firmware = new byte[1000];
            new Random(2).NextBytes(firmware);
            Assert.Equal(new[] { "Upgrade OK, Please Repower On the VFD" }, Upgrade(firmware));
            Assert.Equal("1B ED", display.Received);
            // Only two bytes go over the serial port. The image file in the working directory
            // holds the file exactly, with no zero padding, unlike the serial upgrade.
            Assert.Equal(firmware, File.ReadAllBytes("usb-image.bin"));
        }

        [Fact]
        public void AnEmptyFileIsADownloadError()
        {
            Assert.Equal(new[] { "Download error!" }, Upgrade(new byte[0]));
            // A zero-byte file gives the download error and leaves no image file behind.
            Assert.False(File.Exists("usb-image.bin"));
        }
    }
}
