// Stand-in of Mono.Android's Android.OS, Android.Views, Android.Runtime, Android.Net and of Java.Lang and Java.Util: loopers with
// real message queues, device facts of the stand-in phone (StandIn.Phone).
using System;
using System.Collections.Concurrent;
using System.Threading;
using StandIn;

namespace Android.OS
{
    public enum BuildVersionCodes { Lollipop = 21, O = 26, S = 31, Tiramisu = 33 }
    public enum ThreadPriority { Background = 10 }

    public class Bundle { }

    public interface IBinder { }

    public class Binder : IBinder { }

    public class Build
    {
        /// <summary>
        /// The manufacturer is a fixed value here and the model is the host machine's name; Android
        /// reports both from the device's build.
        /// </summary>
        public static string Manufacturer => "Linux";
        public static string Model => Environment.MachineName;

        public class VERSION
        {
            public static BuildVersionCodes SdkInt => Phone.SdkInt;
        }
    }

    /// <summary>A thread that runs the messages posted to it, one at a time, in order.</summary>
    public sealed class Looper
    {
        /// <summary>How many looper threads are running.</summary>
        internal static int Running;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Looper(string name)
        {
            Interlocked.Increment(ref Running);
            new Thread(() =>
            {
                foreach (var message in queue.GetConsumingEnumerable())
                    message();
                Interlocked.Decrement(ref Running);
            }) { Name = name, IsBackground = true }.Start();
        }

        internal void Post(Action message) => queue.Add(message);

        /// <summary>Runs the messages already posted, then ends the thread.</summary>
        internal void QuitSafely() => queue.CompleteAdding();
    }

    public class Handler
    {
        readonly Looper looper;

        public Handler(Looper looper) { this.looper = looper; }

        /// <summary>
        /// This always returns true here, and a post after QuitSafely throws from the
        /// BlockingCollection; Android's post returns false when the looper is exiting.
        /// </summary>
        public bool Post(Action action)
        {
            looper.Post(action);
            return true;
        }
    }

    public class HandlerThread
    {
        readonly string name;

        /// <summary>
        /// The priority is ignored here; Android's HandlerThread gives it to its thread.
        /// </summary>
        public HandlerThread(string name, int priority) { this.name = name; }

        public Looper Looper { get; private set; }

        public void Start() => Looper = new Looper(name);

        public bool QuitSafely()
        {
            Looper.QuitSafely();
            return true;
        }
    }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        /// <summary>
        /// Only the current process is ended here, through Environment.Exit, and other pids are
        /// ignored; Android sends them a kill signal where it is allowed.
        /// </summary>
        public static void KillProcess(int pid)
        {
            if (pid == Environment.ProcessId)
                Environment.Exit(0);
        }
    }
}

namespace Android.Views
{
    [Flags] public enum WindowManagerFlags { DismissKeyguard = 4194304 }

    public class Window
    {
        public View DecorView { get; } = new View();
        WindowManagerFlags flags;

        public void AddFlags(WindowManagerFlags flags) => this.flags |= flags;
    }

    public class View
    {
        public bool HasFocus { get; private set; } = true;
        public Android.OS.IBinder WindowToken { get; } = new Android.OS.Binder();

        public void ClearFocus() => HasFocus = false;
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0 }

    public class InputMethodManager
    {
        /// <summary>The stand-in phone shows no soft keyboard, so there is none to hide.</summary>
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => false;
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>Resource ids are fixed at build time here; there are no library ids to update.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Net
{
    public class Uri { }
}

namespace Java.Lang
{
    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.Util
{
    public sealed class UUID
    {
        public UUID(long mostSigBits, long leastSigBits)
        {
            MostSignificantBits = mostSigBits;
            LeastSignificantBits = leastSigBits;
        }

        public long MostSignificantBits { get; }
        public long LeastSignificantBits { get; }

        public override bool Equals(object obj) => obj is UUID other && other.MostSignificantBits == MostSignificantBits && other.LeastSignificantBits == LeastSignificantBits;
        public override int GetHashCode() => HashCode.Combine(MostSignificantBits, LeastSignificantBits);

        public static UUID FromString(string name)
        {
            var hex = name.Replace("-", "");
            return new UUID(Convert.ToInt64(hex.Substring(0, 16), 16), Convert.ToInt64(hex.Substring(16), 16));
        }
    }
}

namespace Java.Util.Concurrent
{
    public sealed class TimeUnit
    {
        readonly long millis;

        TimeUnit(long millis) { this.millis = millis; }

        public static TimeUnit Minutes { get; } = new TimeUnit(60000);

        public long ToMillis(long duration) => duration * millis;
    }
}
