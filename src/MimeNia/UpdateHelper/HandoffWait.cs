/*
 * Polls until another process has exited or has released a named mutex, returning true when it is
 * gone and false once the timeout passes. Each loop probes first and checks the deadline after, so
 * a zero timeout still probes once. Overshoot past the timeout is at most one poll interval.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace MimeNia.UpdateHelper;

public static class HandoffWait
{
    /// <summary>Wait until process exits. Missing PID means already gone (true).</summary>
    public static bool ForProcessExit(int processId, TimeSpan timeout, TimeSpan poll)
    {
        var deadlineUtc = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                if (process.HasExited)
                {
                    return true;
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (Exception)
            {
                // Any other probe failure is also treated as exit, not retried.
                return true;
            }

            if (DateTime.UtcNow >= deadlineUtc)
            {
                return false;
            }

            Thread.Sleep(poll);
        }
    }

    /// <summary>Wait until the named mutex can no longer be opened.</summary>
    public static bool ForMutexRelease(string mutexName, TimeSpan timeout, TimeSpan poll)
    {
        if (string.IsNullOrWhiteSpace(mutexName))
        {
            return true;
        }

        var deadlineUtc = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                if (!Mutex.TryOpenExisting(mutexName, out var mutex))
                {
                    return true;
                }

                // This helper's own handle is released each round, since holding it open would
                // keep the named mutex openable.
                mutex?.Dispose();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return true;
            }
            catch (Exception)
            {
            }

            // Other open failures are swallowed, and polling continues until the deadline.
            if (DateTime.UtcNow >= deadlineUtc)
            {
                return false;
            }

            Thread.Sleep(poll);
        }
    }
}
