using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class VfdSerialTests : IDisposable
    {
        const string PortName = "/dev/ttyUSB91";
        readonly Display display = new Display(PortName);
        readonly VFD.VFD form = new VFD.VFD();

        public VfdSerialTests()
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

        [Fact]
        public void ClearBlanksTheScreen()
        {
            display.Screen.Receive(Encoding.ASCII.GetBytes("Hello"));
            var texts = Ui.Answering(() => Ui.Click(form, "btnClear"));
            Assert.Empty(texts);
            Assert.Equal(new string(' ', 20), display.Screen.Line(0));
            Assert.EndsWith("1B EC 1B EB", display.Received);
        }
    }
}
