/*
 * Runs a periodic cleanup of logs and movement history on a System.Timers.Timer held by a
 * CleanupTimer instance. StartCleanLogTimer replaces any running timer. On each tick the handler
 * pauses the timer, deletes entries older than three days through LogHelper, SpoofedMovementHelper
 * and InsertedMovementHelper, then resumes it.
 */
using Amazon.Runtime.Internal.Util;
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Models;
using System.Timers;
using Xamarin.Essentials;

namespace norraRix.Personas.Helpers
{
    public static class CleanupHelper
    {
        public class CleanupTimer
        {
            private Timer CleanLogTimer;
            public CleanupTimer()
            {
                CleanLogTimer = null;
            }
            public void StartCleanLogTimer(double timerInterval)
            {
                // Disposing any earlier timer first keeps a second start from leaving two timers
                // firing the handler.
                this.StopAndCleanLogTimer();

                // timerInterval is in seconds, so 3600 becomes 3,600,000 ms. A result of zero or
                // less makes the Timer constructor throw.
                double miliseconds = 1000 * timerInterval;
                this.CleanLogTimer = new Timer(miliseconds);
                this.CleanLogTimer.Elapsed += CleanLogTimerElapsed;
                this.CleanLogTimer.AutoReset = true;
                this.CleanLogTimer.Start();
            }
            public void StopAndCleanLogTimer()
            {
                if (this.CleanLogTimer != null)
                {
                    this.CleanLogTimer.Stop();
                    this.CleanLogTimer.Close();
                    this.CleanLogTimer.Dispose();
                    this.CleanLogTimer = null;
                }
            }



            public void CleanLogTimerElapsed(object sender, ElapsedEventArgs e)//Elimina archivos luego de un tiempo.
            {
                try
                {
                    // Stopping the sending timer while the cleanup runs keeps a slow run from
                    // overlapping the next tick. An exception from any cleanup call is swallowed
                    // before the restart, so the timer then stays stopped.
                    var timer = sender as Timer;
                    if (timer != null)
                    {
                        timer.Stop();
                    }

                    int daysRetention = 3;
                    LogHelper.CleanLogs(daysRetention);
                    SpoofedMovementHelper.Clean(daysRetention);
                    InsertedMovementHelper.Clean(daysRetention);


                    if (timer != null)
                    {
                        timer.Start();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
