using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenteVel;

namespace FenteVel.Tests
{
    /// <summary>
    /// Runs MainForm on its own UI thread, as Program does, and lets a test press its buttons,
    /// answer its message boxes and file dialogs, and read its pages.
    /// </summary>
    internal sealed class Wizard : IDisposable
    {
        private static readonly FieldInfo InvokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);

        public MainForm Form { get; private set; }
        private readonly Thread uiThread;

        private Wizard(Func<MainForm> create)
        {
            var created = new ManualResetEvent(false);
            uiThread = new Thread(() =>
            {
                Form = create();
                Form.Shown += (s, e) => created.Set();
                Application.Run(Form);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            if (!created.WaitOne(30000))
                throw new TimeoutException("MainForm did not open");
        }

        /// <summary>
        /// Loads a device set from the stubs/ folder of the output and opens the wizard on it.
        /// </summary>
        public static Wizard Start(string deviceSet = "devices.xml", bool skipVersionCheck = false, bool allowNoHeadset = false)
        {
            TestFiles.LoadDeviceSet(deviceSet);
            var wizard = new Wizard(() => new MainForm(skipVersionCheck, allowNoHeadset));
            // Mono posts the events of BackgroundWorker and WebClient to one static control, made
            // on the first UI thread of the process; each wizard gets them on its own thread.
            wizard.Ui(() => InvokeControl.SetValue(null, wizard.Form));
            wizard.WaitFor(() => wizard.PageIndex == 0);
            return wizard;
        }

        public T Ui<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public void Ui(Action a)
        {
            Form.Invoke(a);
        }

        /// <summary>
        /// Runs the action later on the UI thread, so that a message box it opens does not block
        /// the test.
        /// </summary>
        public void Post(Action a)
        {
            Form.BeginInvoke(a);
        }

        /// <summary>
        /// Reads a field, private ones of base classes too.
        /// </summary>
        public T Field<T>(object target, string name)
        {
            for (Type type = target.GetType(); ; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                    return (T)field.GetValue(target);
            }
        }

        public int PageIndex
        {
            get { return Ui(() => Field<int>(Form, "currentWizardPageIndex")); }
        }

        public IWizardPage Page
        {
            get { return Ui(() => Field<IList<IWizardPage>>(Form, "wizardPages")[Field<int>(Form, "currentWizardPageIndex")]); }
        }

        public List<Type> PageTypes
        {
            get { return Ui(() => Field<IList<IWizardPage>>(Form, "wizardPages").Select(p => p.GetType()).ToList()); }
        }

        public Button Button(string name)
        {
            return Ui(() => Field<Button>(Form, name));
        }

        public void Next()
        {
            Press("buttonNext");
        }

        public void Back()
        {
            Press("buttonBack");
        }

        public void Press(string buttonName)
        {
            Button button = Button(buttonName);
            Post(() => button.PerformClick());
        }

        /// <summary>
        /// Clicks a control of the current page, found by its field name.
        /// </summary>
        public void Click(string controlName)
        {
            var page = Page;
            Post(() => Field<Control>(page, controlName).GetType().GetMethod("PerformClick").Invoke(Field<Control>(page, controlName), null));
        }

        public T Control<T>(string name) where T : Control
        {
            var page = Page;
            return Ui(() => Field<T>(page, name));
        }

        public string Text(string name)
        {
            var control = Control<Control>(name);
            return Ui(() => control.Text);
        }

        /// <summary>
        /// Waits for the next message box, returns its text and answers it.
        /// </summary>
        public string Answer(DialogResult result = DialogResult.OK, int timeoutMs = 20000)
        {
            Form box = WaitForForm(f => f.GetType().Name == "MessageBoxForm", timeoutMs);
            string text = Ui(() => Field<string>(box, "msgbox_text"));
            Ui(() => { box.DialogResult = result; });
            WaitFor(() => !Ui(() => box.Visible));
            return text;
        }

        /// <summary>
        /// Waits for a file dialog and opens the given file with it.
        /// </summary>
        public void ChooseFile(string path, int timeoutMs = 20000)
        {
            Form dialog = WaitForForm(f => f.GetType().Name == "DialogForm", timeoutMs);
            Post(() =>
            {
                var fileDialog = Field<FileDialog>(dialog, "owner");
                // The dialog starts in the folder it remembers, which may be gone; it then refuses.
                object view = Field<object>(fileDialog, "mwfFileView");
                view.GetType().GetMethod("ChangeDirectory", new[] { typeof(object), typeof(string) }).Invoke(view, new object[] { null, System.IO.Path.GetDirectoryName(path) });
                // The name alone: a text wider than the box makes Mono scroll it (XplatUIX11.ScrollWindow),
                // which can wait forever for an X event that the device listener's thread has taken.
                Field<ComboBox>(fileDialog, "fileNameComboBox").Text = System.IO.Path.GetFileName(path);
                Field<Button>(fileDialog, "openSaveButton").PerformClick();
            });
        }

        public Form WaitForForm(Func<Form, bool> match, int timeoutMs = 20000)
        {
            Form found = null;
            WaitFor(() => (found = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f)))) != null, timeoutMs);
            return found;
        }

        public void WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Condition not met; page " + Page.GetType().Name + ", open forms: " + string.Join(", ", Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " '" + f.Text + "'").ToArray())));
                Thread.Sleep(50);
            }
        }

        public void WaitForPage<T>(int timeoutMs = 20000)
        {
            WaitFor(() => Page is T, timeoutMs);
        }

        public void Dispose()
        {
            if (uiThread.IsAlive)
            {
                try
                {
                    // Closing may ask for confirmation; the answer is Yes.
                    DateTime end = DateTime.Now.AddSeconds(10);
                    while (uiThread.IsAlive && DateTime.Now < end)
                    {
                        Post(() => Form.Close());
                        Form box = null;
                        try { box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)); } catch (Exception) { }
                        if (box != null)
                            try { Ui(() => { box.DialogResult = DialogResult.Yes; }); } catch (Exception) { }
                        Thread.Sleep(200);
                    }
                }
                catch (Exception)
                {
                }
            }
            uiThread.Join(5000);
        }
    }
}
