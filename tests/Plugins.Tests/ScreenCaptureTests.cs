/*
 * Drives the screen capture plug-in through a full selection and then a cancel. A request message
 * opens the capture form, reflected mouse handlers draw a selection, and a key message accepts or
 * cancels it. The replies queued by FakeAgent are then checked. OnShownForm finds the visible
 * CaptureForm and runs the input on its UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Desktop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Plugins.Tests
{
    public class ScreenCaptureTests
    {
        [Fact]
        public void Request_ASelectionAcceptedByEnterAnswersItsPreview_EscapeAnswersCanceled()
        {
            var agent = new FakeAgent();
            var plugIn = new ScreenCaptureProvider(agent.Object).GetInstance("Singleton");
            plugIn.Activate().Wait();

            agent.Listeners["SCREEN_CAPTURE_REQUESTED"]("{}");
            Assert.Equal("{}", agent.WaitFor("SCREEN_CAPTURE_REQUESTED_ACK"));
            // Drags from (10,10) to (110,60), a 100 by 50 selection, and then presses Enter.
            OnShownForm(form =>
            {
                Mouse(form, "OnMouseDown", 10, 10);
                Mouse(form, "OnMouseMove", 110, 60);
                Mouse(form, "OnMouseUp", 110, 60);
                Key(form, Keys.Enter);
            });
            var preview = (string)JObject.Parse(agent.WaitFor("SCREEN_CAPTURE_COMPLETED"))["PreviewData"];
            Assert.StartsWith("data:image/jpeg;base64,", preview);
            // 23 is the length of the data:image/jpeg;base64, prefix. The rest decodes to a JPEG
            // the size of the selection.
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(preview.Substring(23)))))
                Assert.Equal(new Size(100, 50), image.Size);

            agent.Listeners["SCREEN_CAPTURE_REQUESTED"]("{}");
            OnShownForm(form => Key(form, Keys.Escape));
            Assert.Equal(string.Empty, agent.WaitFor("SCREEN_CAPTURE_CANCELED"));
        }

        /// <summary>Runs the action on the UI thread of the capture form once it is shown.</summary>
        private static void OnShownForm(Action<CaptureForm> action)
        {
            // Polls every 100 ms for up to 20 s. Invoke runs the action on the thread that owns
            // the form and returns after it finishes.
            for (var i = 0; i < 200; i++, Thread.Sleep(100))
            {
                var form = Application.OpenForms.OfType<CaptureForm>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    form.Invoke(action, form);
                    return;
                }
            }
            throw new TimeoutException("No capture form");
        }

        private static void Mouse(Control form, string method, int x, int y)
        {
            // Calls the protected OnMouseDown, OnMouseMove or OnMouseUp directly, so no real input
            // is needed. Each call reports the left button with one click.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        private static void Key(Control form, Keys key)
        {
            // The key code travels as wParam. PreProcessMessage sends it down the path Windows
            // Forms uses for command and dialog keys.
            var message = Message.Create(form.Handle, 0x100, (IntPtr)key, IntPtr.Zero);  // WM_KEYDOWN
            form.PreProcessMessage(ref message);
        }
    }
}
