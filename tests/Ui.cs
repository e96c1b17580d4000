/*
 * Helpers that let tests drive Windows Forms and a simulated serial display. Ui reads private
 * fields by reflection to reach controls and clicks buttons. It also runs an action while a 50 ms
 * timer answers each modal message box and fills in a file dialog. Display wires a DisplayStandIn
 * to a Pty in both directions and shows the received bytes as spaced hex. Tests in the assembly
 * run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VfdDisplay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Drives forms as a person would: their controls, message boxes and file dialogs.</summary>
    static class Ui
    {
        /// <summary>
        /// Covers public and private instance members only, so static fields are never found by
        /// these lookups.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static T Get<T>(object owner, string field)
        {
            // The field is looked up on the owner's runtime type. An unknown name leaves GetValue
            // called on null and throws, and a value of another type fails the cast.
            return (T)owner.GetType().GetField(field, Any).GetValue(owner);
        }

        /// <summary>Runs action while a timer answers each message box with answer (and, when
        /// fileName is given, the file dialog with that file); returns the message box texts.</summary>
        public static List<string> Answering(Action action, DialogResult answer = DialogResult.OK, FileDialog dialog = null, string fileName = null)
        {
            List<string> texts = new List<string>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The open forms are copied first, because answering a box closes it and
                    // changes the collection being walked.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // The None check skips a box that was answered but has not closed yet, so
                        // each box's text is recorded once and in the order the boxes appeared.
                        if (form.GetType().Name == "MessageBoxForm" && form.Visible && form.DialogResult == DialogResult.None)
                        {
                            texts.Add(Get<string>(form, "msgbox_text"));
                            form.DialogResult = answer;
                        }
                    }
                    if (dialog != null)
                    {
                        // Reaches the dialog's private name box and open button. BeginInvoke
                        // queues the click on the dialog's message loop, so it runs after this
                        // tick handler returns.
                        ComboBox name = (ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(dialog);
                        Form form = name.FindForm();
                        if (form != null && form.Visible)
                        {
                            name.Text = fileName;
                            Button open = (Button)typeof(FileDialog).GetField("openSaveButton", Any).GetValue(dialog);
                            form.BeginInvoke((Action)open.PerformClick);
                        }
                    }
                };
                timer.Start();
                // A Windows Forms timer ticks on this thread's message loop, which keeps running
                // inside modal dialogs, so ticks fire while action is blocked in one. Leaving the
                // using block stops the ticks.
                action();
            }
            return texts;
        }

        public static void Click(object form, string button)
        {
            Get<Button>(form, button).PerformClick();
        }
    }

    /// <summary>The display stand-in on a pseudo-terminal named portName.</summary>
    sealed class Display : IDisposable
    {
        public readonly DisplayStandIn Screen = new DisplayStandIn();
        public readonly Pty Port;

        public Display(string portName)
        {
            Port = new Pty(portName);
            // Bytes arriving on the port go to the screen, and whatever the screen replies is
            // written back to the port.
            Screen.Reply += Port.Write;
            Port.Received += Screen.Receive;
        }

        /// <summary>Waits until the display has taken all that was written to it.</summary>
        public void Settle()
        {
            int length;
            // The loop ends once a whole 100 ms sleep passes with no new bytes.
            do
            {
                length = Screen.ReceivedBytes.Length;
                Thread.Sleep(100);
            } while (length != Screen.ReceivedBytes.Length);
        }

        public string Received
        {
            get { return BitConverter.ToString(Screen.ReceivedBytes).Replace("-", " "); }
        }

        public void Dispose()
        {
            Port.Dispose();
        }
    }
}
