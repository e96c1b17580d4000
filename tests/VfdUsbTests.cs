using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class VfdUsbTests : IDisposable
    {
        const string PortName = "/dev/ttyUSB94";
        readonly Display display = new Display(PortName);
        readonly VFD.VFD form = new VFD.VFD();

        public VfdUsbTests()
        {
            form.Show();
            Application.DoEvents();
            Ui.Get<ComboBox>(form, "cboDevice").SelectedItem = PortName;
        }

        public void Dispose()
        {
            form.Dispose();
            display.Dispose();
        }

        string[] Upgrade(byte[] firmware)
        {
            string file = Path.Combine(Path.GetTempPath(), "vfd-usb-firmware.hex");
            File.WriteAllBytes(file, firmware);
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
            Assert.Equal(firmware, File.ReadAllBytes("usb-image.bin"));
        }

        [Fact]
        public void AnEmptyFileIsADownloadError()
        {
            Assert.Equal(new[] { "Download error!" }, Upgrade(new byte[0]));
            Assert.False(File.Exists("usb-image.bin"));
        }
    }
}
