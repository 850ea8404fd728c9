/*
 * Declares a scheduler started and stopped asynchronously, exposing whether it runs and its
 * nullable last and next run times.
 */
using System;
using System.Threading.Tasks;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface ISchedulerService
    {
        Task StartAsync();
        Task StopAsync();
        bool IsRunning { get; }
        DateTime? LastRunTime { get; }
        DateTime? NextRunTime { get; }
    }
}
