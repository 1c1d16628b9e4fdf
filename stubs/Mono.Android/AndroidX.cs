// Stand-in of AndroidX.Core.App (NotificationCompat) and AndroidX.Work (periodic work run on background threads).
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public class Builder
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId) { }

            /// <summary>
            /// Icon, priority, style, vibration, sound, auto-cancel and ongoing are dropped here;
            /// only the title and text reach the Notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetPriority(int pri) => this;
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetStyle(Style style) => this;
            public Builder SetVibrate(long[] pattern) => this;
            public Builder SetSound(Android.Net.Uri sound) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Notification Build() => notification;
        }

        public class Style { }

        public class BigTextStyle : Style
        {
            public BigTextStyle BigText(string cs) => this;
        }
    }
}

namespace AndroidX.Work
{
    public class WorkerParameters { }

    public abstract class ListenableWorker
    {
        protected ListenableWorker(Context appContext, WorkerParameters workerParams) { }

        public class Result
        {
            Result() { }

            public static Result InvokeSuccess() => new Result();
            public static Result InvokeRetry() => new Result();
        }
    }

    public abstract class Worker : ListenableWorker
    {
        protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }

        public abstract Result DoWork();
    }

    public abstract class WorkRequest
    {
        internal Type Worker;
        internal long PeriodMillis;
        internal readonly List<string> Tags = new List<string>();
    }

    public class PeriodicWorkRequest : WorkRequest
    {
        public class Builder
        {
            readonly PeriodicWorkRequest request = new PeriodicWorkRequest();

            public Builder(Type workerClass, long repeatInterval, Java.Util.Concurrent.TimeUnit repeatIntervalTimeUnit)
            {
                request.Worker = workerClass;
                // No lower bound applies here, whereas AndroidX raises periods under 15 minutes to
                // that minimum.
                request.PeriodMillis = repeatIntervalTimeUnit.ToMillis(repeatInterval);
            }

            public Builder AddTag(string tag) { request.Tags.Add(tag); return this; }
            public PeriodicWorkRequest Build() => request;
        }
    }

    /// <summary>Runs each enqueued worker at once on a background thread, then every period, until cancelled.</summary>
    public class WorkManager
    {
        static readonly WorkManager instance = new WorkManager();
        readonly List<(WorkRequest Request, Timer Timer)> work = new List<(WorkRequest, Timer)>();

        public static WorkManager GetInstance(Context context) => instance;

        public void Enqueue(WorkRequest request)
        {
            // DoWork's Result is discarded, so InvokeRetry brings no backoff rerun as WorkManager
            // would give; the next run waits for the period.
            var timer = new Timer(_ => ((Worker)Activator.CreateInstance(request.Worker, Application.Context, new WorkerParameters())).DoWork());
            lock (work)
                work.Add((request, timer));
            timer.Change(0, request.PeriodMillis);
        }

        public void CancelAllWorkByTag(string tag)
        {
            lock (work)
                foreach (var cancelled in work.FindAll(w => w.Request.Tags.Contains(tag)))
                {
                    cancelled.Timer.Dispose();
                    work.Remove(cancelled);
                }
        }
    }
}
