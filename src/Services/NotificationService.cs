/*
 * Shows queued notifications one at a time on the main window view model by animating its
 * NotificationOpacity. Notify queues a title, content and duration and starts the StartNotify loop
 * if none is running. The loop sets the title and content, fades in over 300 ms, holds for the
 * entry's duration and fades out over 200 ms. It ends once the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using FenvaTia.NET.ViewModels;

namespace FenvaTia.NET.Services
{
    public static class NotificationService
    {
        #region Private properties

        private static DispatcherTimer fadein = new DispatcherTimer();
        private static DispatcherTimer wait = new DispatcherTimer();
        private static DispatcherTimer fadeout = new DispatcherTimer();

        private static Task NotifyTask;
        private static MainWindowViewModel viewModel;

        public static bool isBlocked = false;
        static TimeSpan fadeInTime = TimeSpan.FromMilliseconds(300);
        static TimeSpan fadeOutTime = TimeSpan.FromMilliseconds(200);

        #endregion

        #region Jobber

        /// <summary>
        /// Pending notifications in arrival order, touched only while holding queueLock.
        /// </summary>
        static Queue<(string title, string content, TimeSpan duration)> NotificationQueue = new Queue<(string title, string content, TimeSpan duration)>();
        static object queueLock = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a static <see cref="NotificationService"/>.
        /// </summary>
        static NotificationService()
        {
            Log.Verbose("Initializing static instance of type {type}", nameof(NotificationService));
        }

        #endregion

        #region Methods

        public static void Initialize(MainWindowViewModel vm)
        {
            viewModel = vm;
        }
        public static void Notify(string title, string content, TimeSpan duration)
        {
            lock (queueLock)
            {
                Log.Debug("Adding notification {title}: {content} to queue", title, content);
                NotificationQueue.Enqueue((title, content, duration));
                if (NotificationQueue.Count > 0)
                {
                    // A null or completed task means no loop is draining the queue, so a new one
                    // starts; otherwise the running loop picks up this entry.
                    if (NotifyTask == null || NotifyTask.IsCompleted)
                    {
                        // StartNotify runs synchronously up to its first await while this lock is
                        // held, and its own lock on queueLock re-enters on the same thread.
                        NotifyTask = StartNotify();
                    }
                }
            }
        }

        public static void NotifyDebug(string title, string content, TimeSpan duration)
        {

        }

        private static async Task StartNotify()
        {
            // Without a view model the task ends with entries left queued, and a later Notify call
            // starts a new loop.
            if (viewModel == null) return;
            // The dequeue happens under queueLock, as Notify's enqueue does. The task clears itself
            // there when the queue is empty, so a later Notify starts a new one.
            while (true)
            {
                (string title, string content, TimeSpan duration) entry;
                lock (queueLock)
                {
                    if (!NotificationQueue.TryDequeue(out entry))
                    {
                        NotifyTask = null;
                        return;
                    }
                }
                Log.Debug("Displaying notification {title}: {content} for {duration} seconds", entry.title, entry.content, entry.duration.TotalSeconds);
                viewModel.NotificationTitle = entry.title;
                viewModel.NotificationContent = entry.content;
                var startFadeIn = DateTime.Now;
                var span = TimeSpan.Zero;
                while (span < fadeInTime)
                {
                    // TimeSpan division yields a fraction: with a 300 ms fade-in, ticks near 0,
                    // 100 and 200 ms give opacity 0, about 0.33 and about 0.67.
                    viewModel.NotificationOpacity = Math.Clamp(span / fadeInTime, 0.0,1.0);
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                    span = DateTime.Now - startFadeIn;
                }

                // The loop exits before reaching full opacity, so it is set to exactly 1.0 here.
                viewModel.NotificationOpacity = 1.0;
                Log.Verbose("Notification fade-in completed");
                await Task.Delay(entry.duration);
                Log.Verbose("Notification fade-out started");
                var startFadeOut = DateTime.Now;
                span = TimeSpan.Zero;
                while (span < fadeOutTime)
                {
                    viewModel.NotificationOpacity = 1.0 - Math.Clamp(span / fadeOutTime, 0.0, 1.0);
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                    span = DateTime.Now - startFadeOut;
                }
                // The fade-out loop also stops short of zero, so this hides the notification fully
                // before the next entry.
                viewModel.NotificationOpacity = 0.0;
                Log.Verbose("Notification fade-out completed");

            }
        } 

        #endregion
    }
}
