/*
 * Turns the event-driven control point search into a single list. A background task clears known
 * devices, collects every DeviceAdded device until SearchComplete fires, and then completes a task
 * with that list. SearchList blocks on the same task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvetec.UPnP
{
    public static class SmartControlPointExtentions
    {
        public static Task<List<IDevice>> SearchListAsync(this ISmartControlPoint scp, params int[] ports)
        {
            var tcs = new TaskCompletionSource<List<IDevice>>();
            // With no ports given, the search uses 1900 and 2901.
            if (ports.Length == 0) ports = new[] {1900, 2901};

            Task.Run(() =>
            {
                var results = new List<IDevice>();
                var completed = false;
                
                var deviceAdded = new System.EventHandler<DeviceEventArgs>(
                    (sender, e) =>
                    {
                        lock (results)
                        {
                            results.Add(e.Device);
                        }
                    });
                var searchCompleted = new System.EventHandler((sender, e) =>
                {
                    lock (results)
                    {
                        completed = true;
                        System.Threading.Monitor.PulseAll(results);
                    }
                });
                try
                {
                    scp.ClearDevices();
                    scp.DeviceAdded += deviceAdded;
                    scp.SearchComplete += searchCompleted;
                    scp.Search(ports);
                    // The list doubles as the monitor. Because the completed flag is checked under
                    // the lock, a SearchComplete that fires before Wait is not missed, and
                    // spurious wakeups loop back.
                    lock (results)
                    {
                        while (!completed) System.Threading.Monitor.Wait(results);
                    }
                    tcs.SetResult(results);
                }
                catch (System.Exception ex)
                {
                    tcs.TrySetException(ex);
                }
                finally
                {
                    // Handlers are removed whether the search succeeded or threw.
                    scp.DeviceAdded -= deviceAdded;
                    scp.SearchComplete -= searchCompleted;
                }
            });
            return tcs.Task;
        }

        public static List<IDevice> SearchList(this ISmartControlPoint scp, params int[] ports)
        {
            // Blocks the caller; a failure arrives wrapped in an AggregateException from
            // Task.Result.
            return scp.SearchListAsync(ports).Result;
        }
    }
}
