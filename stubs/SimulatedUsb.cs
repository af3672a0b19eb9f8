// Stand-in for the USB bus itself: the one simulated world behind every device library stand-in
// in this assembly. It loads a device set (plain XML, see devices.xml), keeps which devices are
// plugged in and in which mode, and moves them between normal mode and firmware update mode.
// Whatever is on this bus is what every library sees. SimulatedUsb is the control entry for
// tests: Load a device set, Reset to it, Unplug or PlugIn a device. By hand, while the program
// runs, lines appended to a command file do the same (see WatchCommands). Windows registered
// for device notifications get WM_DEVICECHANGE whenever a device arrives or leaves.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace GNDeviceManager
{
    public static class SimulatedUsb
    {
        /// <summary>Environment variable naming the device set file to load.</summary>
        public const string DeviceSetVariable = "FENLARIO_DEVICE_SET";

        /// <summary>Environment variable naming the command file (default: usb-commands.txt beside the device set).</summary>
        public const string CommandFileVariable = "FENLARIO_USB_COMMANDS";

        /// <summary>Delay between a device leaving one mode and showing up in the other.</summary>
        internal const int ReenumerationDelayMs = 300;

        internal static readonly object Sync = new object();

        private static DeviceSet deviceSet;
        private static string deviceSetPath;
        private static int epoch;
        private static readonly List<DeviceManager> managers = new List<DeviceManager>();
        private static Thread commandThread;

        /// <summary>Raised on the bus thread when a device in firmware update mode leaves the bus.</summary>
        internal static event Action<SimTarget> TargetLeft;

        #region Control API for tests

        /// <summary>
        /// Replaces everything on the bus by the devices of the given set, as they start. Devices
        /// that were attached in normal mode are reported detached, the new ones attached.
        /// </summary>
        public static void Load(string path)
        {
            DeviceSet newSet = DeviceSet.Load(path);
            lock (Sync)
            {
                if (deviceSet != null)
                {
                    foreach (SimDevice device in deviceSet.Devices)
                    {
                        Unplug(device);
                    }
                }
                epoch++;
                deviceSet = newSet;
                deviceSetPath = path;
                if (commandThread == null)
                {
                    string commands = Environment.GetEnvironmentVariable(CommandFileVariable);
                    commands = String.IsNullOrEmpty(commands) ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "usb-commands.txt") : commands;
                    commandThread = new Thread(() => WatchCommands(commands)) { IsBackground = true, Name = "Simulated USB commands" };
                    commandThread.Start();
                }
                foreach (SimDevice device in deviceSet.Devices)
                {
                    device.Plugged = true;
                    PowerUp(device);
                }
            }
        }

        /// <summary>Loads the last loaded device set again (the default one if none was loaded).</summary>
        public static void Reset()
        {
            string path;
            lock (Sync)
            {
                path = deviceSetPath ?? DefaultDeviceSetPath();
            }
            Load(path);
        }

        /// <summary>
        /// Pulls out the device that is on the bus as vendorId/productId, in either mode.
        /// Returns false when nothing is there.
        /// </summary>
        public static bool Unplug(int vendorId, int productId)
        {
            lock (Sync)
            {
                SimDevice device = State.Devices.FirstOrDefault(d => d.Plugged && d.IsOnBusAs(vendorId, productId));
                if (device == null)
                {
                    return false;
                }
                Unplug(device);
                return true;
            }
        }

        /// <summary>
        /// Plugs an unplugged device back in, found by vendor and either of its product ids. It
        /// comes up in normal mode, except for the parts whose firmware was left unfinished, which
        /// come up in firmware update mode. Returns false when no such device is unplugged.
        /// </summary>
        public static bool PlugIn(int vendorId, int productId)
        {
            lock (Sync)
            {
                SimDevice device = State.Devices.FirstOrDefault(d => !d.Plugged && d.VendorId == vendorId &&
                    (d.NormalPid == productId || d.UpdatePid == productId || d.Targets.Any(t => t.Pid == productId)));
                if (device == null)
                {
                    return false;
                }
                device.Plugged = true;
                After(ReenumerationDelayMs, () => { lock (Sync) { if (device.Plugged) PowerUp(device); } });
                return true;
            }
        }

        /// <summary>
        /// Lets a person unplug and plug in devices by hand: runs each line appended to the command
        /// file after the start, "unplug vid pid" or "plug vid pid" (hex ids, 0x optional).
        /// </summary>
        private static void WatchCommands(string path)
        {
            for (int position = -1; ; Thread.Sleep(300))
            {
                string text = "";
                try
                {
                    using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    {
                        text = reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                }
                int end = text.LastIndexOf('\n') + 1, from = position < 0 ? end : (end < position ? 0 : position);
                position = end;
                foreach (string line in text.Substring(from, end - from).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] words = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        int vid = Convert.ToInt32(words[1], 16), pid = Convert.ToInt32(words[2], 16);
                        bool done = words[0] == "unplug" ? Unplug(vid, pid) : words[0] == "plug" && PlugIn(vid, pid);
                        Console.Error.WriteLine("Simulated USB: " + line.Trim() + (done ? ": done" : ": nothing done"));
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Simulated USB: " + line.Trim() + ": " + ex.Message);
                    }
                }
            }
        }

        #endregion

        #region Shared state for the library stand-ins (callers hold Sync)

        internal static DeviceSet State
        {
            get
            {
                if (deviceSet == null)
                {
                    Load(DefaultDeviceSetPath());
                }
                return deviceSet;
            }
        }

        /// <summary>Loads the device set now if nothing was loaded yet; throws if it cannot be read.</summary>
        internal static void EnsureLoaded()
        {
            lock (Sync)
            {
                DeviceSet unused = State;
            }
        }

        private static string DefaultDeviceSetPath()
        {
            string path = Environment.GetEnvironmentVariable(DeviceSetVariable);
            if (String.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(SimulatedUsb).Assembly.Location), "devices.xml");
            }
            return path;
        }

        internal static void Register(DeviceManager manager)
        {
            lock (Sync)
            {
                managers.Add(manager);
            }
        }

        internal static IEnumerable<SimTarget> TargetsOnBus()
        {
            return State.Devices.Where(d => d.Plugged).SelectMany(d => d.Targets).Where(t => t.OnBus);
        }

        /// <summary>A device whose update mode USB id equals its normal one also counts in normal mode.</summary>
        internal static List<int> UpdateModeProductIds(int vendorId)
        {
            List<int> pids = new List<int>();
            foreach (SimDevice device in State.Devices.Where(d => d.Plugged && d.VendorId == vendorId))
            {
                if (device.Handle != null && device.Targets.Any(t => t.Main && t.Pid == device.NormalPid && !t.OnBus))
                {
                    pids.Add(device.NormalPid);
                }
                pids.AddRange(device.Targets.Where(t => t.OnBus).Select(t => t.Pid));
            }
            return pids;
        }

        /// <summary>Starts a device that has just been powered: unfinished parts in update mode.</summary>
        private static void PowerUp(SimDevice device)
        {
            foreach (SimTarget target in device.Targets.Where(t => t.Bricked))
            {
                PutOnBus(target);
            }
            if (!device.MainTarget.Bricked)
            {
                Attach(device);
            }
        }

        private static void Unplug(SimDevice device)
        {
            device.Plugged = false;
            Detach(device);
            foreach (SimTarget target in device.Targets.Where(t => t.OnBus))
            {
                RemoveTarget(target);
            }
        }

        /// <summary>Puts the device on the bus in normal mode and reports it to every manager.</summary>
        internal static void Attach(SimDevice device)
        {
            if (device.Handle != null || !device.Plugged)
            {
                return;
            }
            Device handle = new Device(device);
            device.Handle = handle;
            NotifyWindows(true);
            foreach (DeviceManager manager in managers)
            {
                manager.Raise(true, handle);
            }
        }

        /// <summary>Takes the device off the bus as a normal device and reports it.</summary>
        internal static void Detach(SimDevice device)
        {
            Device handle = device.Handle;
            if (handle == null)
            {
                return;
            }
            device.Handle = null;
            NotifyWindows(false);
            foreach (DeviceManager manager in managers)
            {
                manager.Raise(false, handle);
            }
        }

        private static void RemoveTarget(SimTarget target)
        {
            target.OnBus = false;
            NotifyWindows(false);
            Action<SimTarget> handler = TargetLeft;
            if (handler != null)
            {
                Deliver(() => handler(target));
            }
        }

        private static void PutOnBus(SimTarget target)
        {
            target.OnBus = true;
            NotifyWindows(true);
        }

        [DllImport("libfenlariowin.so")]
        private static extern int GetDeviceNotificationWindows(IntPtr[] windows, int max);

        /// <summary>
        /// Does Windows' part when a device arrives on the bus or leaves it: posts WM_DEVICECHANGE
        /// with DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE to each window registered with
        /// RegisterDeviceNotification (native/winstub.c), through the message queue of Mono's
        /// System.Windows.Forms, so that it arrives on the window's own message thread.
        /// </summary>
        private static void NotifyWindows(bool arrival)
        {
            IntPtr[] windows = new IntPtr[64];
            int count = GetDeviceNotificationWindows(windows, windows.Length);
            if (count == 0)
            {
                return;
            }
            Assembly forms = typeof(System.Windows.Forms.Control).Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo post = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic,
                null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            object deviceChange = Enum.ToObject(msg, 0x0219);
            for (int i = 0; i < count; i++)
            {
                post.Invoke(null, new object[] { windows[i], deviceChange, new IntPtr(arrival ? 0x8000 : 0x8004), IntPtr.Zero });
            }
        }

        /// <summary>
        /// Switches a part of the device to firmware update mode: the main part takes the whole
        /// device off as a normal device. The part shows up on the bus shortly after.
        /// </summary>
        internal static void EnterUpdateMode(SimTarget target)
        {
            SimDevice device = target.Device;
            if (target.Main)
            {
                Detach(device);
            }
            After(ReenumerationDelayMs, () =>
            {
                lock (Sync)
                {
                    if (device.Plugged)
                    {
                        PutOnBus(target);
                    }
                }
            });
        }

        /// <summary>
        /// A part leaves firmware update mode (it restarts). The main part brings the device back
        /// in normal mode shortly after; a part whose firmware is unfinished comes back in update
        /// mode instead.
        /// </summary>
        internal static void LeaveUpdateMode(SimTarget target)
        {
            SimDevice device = target.Device;
            RemoveTarget(target);
            After(ReenumerationDelayMs, () =>
            {
                lock (Sync)
                {
                    if (!device.Plugged)
                    {
                        return;
                    }
                    if (target.Bricked)
                    {
                        PutOnBus(target);
                    }
                    else if (target.Main)
                    {
                        Attach(device);
                    }
                }
            });
        }

        /// <summary>A device updated in place (no separate update mode) restarts in normal mode.</summary>
        internal static void Restart(SimDevice device)
        {
            Detach(device);
            After(ReenumerationDelayMs, () => { lock (Sync) { if (device.Plugged) PowerUp(device); } });
        }

        #endregion

        #region Bus thread: delayed work and event delivery, in order

        private sealed class Job
        {
            public long Due;
            public long Seq;
            public int Epoch;
            public Action Action;
        }

        private static readonly List<Job> jobs = new List<Job>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static Thread busThread;
        private static long jobSeq;

        /// <summary>Runs the action on the bus thread after the delay, unless the bus is reset first.</summary>
        internal static void After(int delayMs, Action action)
        {
            Schedule(delayMs, action, false);
        }

        /// <summary>
        /// Delivers a report (an event or callback) on the bus thread, in order with the others.
        /// Reports survive a reset, so that what was reported stays consistent.
        /// </summary>
        internal static void Deliver(Action action)
        {
            Schedule(0, action, true);
        }

        private static void Schedule(int delayMs, Action action, bool survivesReset)
        {
            lock (Sync)
            {
                jobs.Add(new Job { Due = clock.ElapsedMilliseconds + delayMs, Seq = jobSeq++, Epoch = survivesReset ? -1 : epoch, Action = action });
                if (busThread == null)
                {
                    busThread = new Thread(RunJobs) { IsBackground = true, Name = "Simulated USB bus" };
                    busThread.Start();
                }
                Monitor.PulseAll(Sync);
            }
        }

        private static void RunJobs()
        {
            while (true)
            {
                Job job = null;
                lock (Sync)
                {
                    while (job == null)
                    {
                        if (jobs.Count == 0)
                        {
                            Monitor.Wait(Sync);
                            continue;
                        }
                        Job next = jobs.OrderBy(j => j.Due).ThenBy(j => j.Seq).First();
                        long wait = next.Due - clock.ElapsedMilliseconds;
                        if (wait > 0)
                        {
                            Monitor.Wait(Sync, (int)Math.Min(wait, int.MaxValue));
                            continue;
                        }
                        jobs.Remove(next);
                        if (next.Epoch == epoch || next.Epoch == -1)
                        {
                            job = next;
                        }
                    }
                }
                try
                {
                    job.Action();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Simulated USB bus: " + ex);
                }
            }
        }

        #endregion
    }
}
