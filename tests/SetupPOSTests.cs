/*
 * Drives the SetupPOS windows the way a person does and checks both the tree they show and the
 * configuration XML they write. Each test starts with no file at a temporary path and with a
 * pseudo-terminal at /dev/ttyUSB96. The field initializer makes that pseudo-terminal before
 * Global_init collects the ports, so the connection dialog can offer it. Start shows the main
 * form, either on no file or after StartWithTwoDevices has written a line display and a printer.
 * Node finds tree entries by full path, and Devices counts the Device elements in the file. Add
 * answers the two modal dialogs from a timer, and Reactivate uses the window manager so the main
 * form sees a fresh activation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SetupPOS;
using Xunit;

namespace Tests
{
    public class SetupPOSTests : IDisposable
    {
        const string PortName = "/dev/ttyUSB96";
        readonly string file = Path.Combine(Path.GetTempPath(), "setuppos-test.xml");
        readonly VfdDisplay.Pty port = new VfdDisplay.Pty(PortName);
        FormMain form;

        public SetupPOSTests()
        {
            File.Delete(file);
            Global.strConfigurationXml = file;
            // As at the program's start: the ports present now, and no device chosen.
            Global.Global_init();
            Global.strUIState = null;
        }

        public void Dispose()
        {
            // form stays null when a test ends before Start is reached.
            if (form != null) form.Dispose();
            port.Dispose();
        }

        void Start()
        {
            form = new FormMain();
            form.Show();
            // DoEvents lets the messages queued while the form is shown run before the test looks
            // at it.
            Application.DoEvents();
        }

        TreeView Tree
        {
            get { return Ui.Get<TreeView>(form, "treeView1"); }
        }

        TreeNode Node(string path)
        {
            // Looks through three levels (roots, their children and their grandchildren), which
            // covers category and device nodes under the root. FullPath joins node texts with the
            // tree's path separator, a backslash by default. Gives null when no node has that
            // path.
            return Tree.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>()).Concat(n.Nodes.Cast<TreeNode>().SelectMany(c => c.Nodes.Cast<TreeNode>())))
                .FirstOrDefault(n => n.FullPath == path);
        }

        void StartWithTwoDevices()
        {
            // Front's settings (19200, 7, Two, Odd, None) are what
            // ViewShowsTheSelectedDeviceReadOnly reads back. The second device is a printer of
            // another manufacturer on COM2.
            File.WriteAllText(file,
                "<?xml version=\"1.0\"?><PointOfServiceConfig Version=\"1.0\">" +
                "<ServiceObject Type=\"LineDisplay\" Name=\"PL-200F\"><Device HardwarePath=\"" + PortName + "\"><LogicalName Name=\"Front\" />" +
                "<Property Name=\"Description\" Value=\"At the door\" /><Property Name=\"Manufacturer\" Value=\"valmerex\" /><Property Name=\"BaudRate\" Value=\"19200\" />" +
                "<Property Name=\"DataBits\" Value=\"7\" /><Property Name=\"StopBits\" Value=\"Two\" /><Property Name=\"Parity\" Value=\"Odd\" /><Property Name=\"FlowControl\" Value=\"None\" /></Device></ServiceObject>" +
                "<ServiceObject Type=\"PosPrinter\" Name=\"Printer\"><Device HardwarePath=\"COM2\"><LogicalName Name=\"Receipt\" />" +
                "<Property Name=\"Manufacturer\" Value=\"another\" /></Device></ServiceObject></PointOfServiceConfig>");
            Start();
        }

        int Devices()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // Counts Device elements at any depth, whichever ServiceObject holds them.
            return doc.SelectNodes("//Device").Count;
        }

        [Fact]
        public void StartMakesTheFileOrShowsItsDevices()
        {
            Start();
            // With no file present, starting writes one whose second line is the empty root
            // element, and the tree holds only its root node.
            Assert.Equal("<PointOfServiceConfig Version=\"1.0\" />", File.ReadAllLines(file)[1]);
            Assert.Equal("OPOS Device", Tree.Nodes.Cast<TreeNode>().Single().Text);
            Assert.Empty(Tree.Nodes[0].Nodes);
            form.Dispose();

            StartWithTwoDevices();
            Assert.NotNull(Node(@"OPOS Device\LineDisplay\Front"));
            // The printer is listed too, with "(?)" after its logical name.
            Assert.NotNull(Node(@"OPOS Device\PosPrinter\Receipt(?)"));
        }

        [Fact]
        public void ViewShowsTheSelectedDeviceReadOnly()
        {
            StartWithTwoDevices();
            // Selecting a device leaf shows its settings. Each tab page hosts an embedded form,
            // disabled so that its fields can be read but not changed.
            Tree.SelectedNode = Node(@"OPOS Device\LineDisplay\Front");
            TabPage important = Ui.Get<TabPage>(form, "tabPage1"), connection = Ui.Get<TabPage>(form, "tabPage2");
            Assert.True(Ui.Get<Button>(form, "btnDelete").Enabled);
            Form properties = (Form)important.Controls[0], settings = (Form)connection.Controls[0];
            Assert.False(properties.Enabled);
            Assert.False(settings.Enabled);
            Assert.Equal(new[] { "LineDisplay", "PL-200F", "Front", "At the door" },
                new[] { "cboDevCategory", "cboDevName", "txtLogicalName", "txtDevDesc" }.Select(c => Ui.Get<Control>(properties, c).Text));
            Assert.Equal(new[] { PortName, "19200", "7", "Two", "Odd", "None" },
                new[] { "cboPortName", "cboBaudRate", "cboDataBits", "cboStopBits", "cboParity", "cboFlowControl" }.Select(c => Ui.Get<Control>(settings, c).Text));

            // Neither a category node nor the printer entry enables the view: Delete and the tabs
            // are disabled, and the first tab page is emptied.
            foreach (string path in new[] { @"OPOS Device\LineDisplay", @"OPOS Device\PosPrinter\Receipt(?)" })
            {
                Tree.SelectedNode = Node(path);
                Assert.False(Ui.Get<Button>(form, "btnDelete").Enabled);
                Assert.False(Ui.Get<TabControl>(form, "tabControl1").Enabled);
                Assert.Empty(important.Controls);
            }
        }

        /// <summary>Adds a device through the two dialogs, as a person does.</summary>
        void Add(string logicalName)
        {
            // A Windows Forms timer ticks on the UI thread, and a modal dialog pumps messages. So
            // ticks keep arriving while the click on btnAdd is held inside the dialogs.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Tag marks a dialog that has already been answered, so a dialog seen again on
                    // a later tick is left alone.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Tag == null))
                    {
                        dialog.Tag = "answered";
                        if (dialog is ImportantProperties)
                        {
                            Ui.Get<TextBox>(dialog, "txtLogicalName").Text = logicalName;
                            // The click is posted with BeginInvoke, so it runs after this handler
                            // returns. This way no dialog is closed and no next one opened while
                            // OpenForms is still being walked.
                            dialog.BeginInvoke((Action)(() => Ui.Click(dialog, "btnNext")));
                        }
                        if (dialog is ConnectionAndSettings)
                        {
                            Ui.Get<ComboBox>(dialog, "cboPortName").Text = PortName;
                            dialog.BeginInvoke((Action)(() => Ui.Click(dialog, "btnFinish")));
                        }
                    }
                };
                timer.Start();
                Ui.Click(form, "btnAdd");
            }
        }

        /// <summary>Leaves the window and comes back to it, through the window manager.</summary>
        void Reactivate()
        {
            // Minimizing and then activating the window through xdotool gives the form a real
            // deactivation and activation. --sync makes xdotool wait until each step has happened,
            // and the loop keeps the form handling messages meanwhile.
            foreach (string command in new[] { "windowminimize --sync", "windowactivate --sync" })
            {
                // The name pattern is anchored at both ends, so only a window titled exactly like
                // the form matches.
                Process xdotool = Process.Start("sh", "-c 'xdotool search --name \"^" + form.Text + "$\" " + command + "'");
                while (!xdotool.HasExited) Application.DoEvents();
            }
            // About one more second of pumping, in 50 ms steps, lets the Activated handling
            // finish.
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
        }

        [Fact]
        public void AddedDevicesLandInTheFileAndShowSelected()
        {
            Start();
            foreach (string name in new[] { "Counter1", "Counter2" })
            {
                Add(name);
                // Now and then an activation brings no Activated event in time, so it is tried again.
                for (int i = 0; i < 5 && (Tree.SelectedNode == null || Tree.SelectedNode.Text != name); i++)
                    Reactivate();
                // After the retries, the newly added device must be the selected node, under the
                // LineDisplay category.
                Assert.Equal(name, Tree.SelectedNode.Text);
                Assert.Equal(@"OPOS Device\LineDisplay\" + name, Tree.SelectedNode.FullPath);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNode serviceObject = doc.SelectSingleNode("/PointOfServiceConfig/ServiceObject[@Type='LineDisplay' and @Name='PL-200F']");
            // Both devices share one ServiceObject element because they have the same type and
            // name. Their logical names appear in the order they were added, and the manufacturer
            // is written as valmerex.
            Assert.Equal(1, doc.SelectNodes("//ServiceObject").Count);
            Assert.Equal(new[] { "Counter1", "Counter2" }, serviceObject.SelectNodes("Device/LogicalName/@Name").Cast<XmlNode>().Select(n => n.Value));
            Assert.Equal("valmerex", serviceObject.SelectSingleNode("Device/Property[@Name='Manufacturer']/@Value").Value);
        }

        [Fact]
        public void DeleteRemovesTheDeviceAfterYes()
        {
            StartWithTwoDevices();
            Tree.SelectedNode = Node(@"OPOS Device\LineDisplay\Front");
            // Ui.Answering gives the texts of the message boxes shown during the action and
            // answers each one with the given result. Answering No must leave both devices in the
            // file.
            Assert.Equal(new[] { "Delete Front ?" }, Ui.Answering(() => Ui.Click(form, "btnDelete"), DialogResult.No));
            Assert.Equal(2, Devices());

            Ui.Answering(() => Ui.Click(form, "btnDelete"), DialogResult.Yes);
            Assert.Equal(1, Devices());
            // Answering Yes removes Front together with every mention of LineDisplay, so its
            // emptied ServiceObject goes too and the tree entry disappears.
            Assert.DoesNotContain("LineDisplay", File.ReadAllText(file));
            Assert.Null(Node(@"OPOS Device\LineDisplay\Front"));
        }
    }
}
