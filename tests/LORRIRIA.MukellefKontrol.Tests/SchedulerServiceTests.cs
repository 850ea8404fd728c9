/*
 * Checks how the scheduler restores its timing from the settings table on start. Times are stored
 * as invariant yyyy-MM-dd HH:mm:ss strings, so comparisons go through the same Format and ignore
 * sub-second parts. A saved next run in the future is kept. One in the past is replaced by a time
 * about two minutes after start and written back.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Application.Services;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using LORRIRIA.MukellefKontrol.Infrastructure.Mail;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>Servisin kurduğu gibi SchedulerService; zamanlar ayarlar tablosunda saklanır.</summary>
    public class SchedulerServiceTests : IClassFixture<MigratedDatabase>
    {
        private readonly MigratedDatabase _db;
        public SchedulerServiceTests(MigratedDatabase db) => _db = db;

        private static string Format(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        [Fact]
        public async Task StartAsync_KeepsSavedFutureRun_AndMovesAPastOneToTwoMinutesFromNow()
        {
            var store = _db.Store;
            var settings = new SettingsRepository(store);
            // A local function builds a new scheduler each time, so each start reads the saved
            // settings again.
            SchedulerService Scheduler() => new SchedulerService(MukellefSyncServiceTests.Sync(store), new SmtpEmailService(store), store, new SyncLogRepository(store), settings);

            var last = DateTime.Today.AddHours(-3);
            // Subtracting the current sub-second ticks brings the future time close to a whole
            // second. The checks still compare formatted strings.
            var future = DateTime.Now.AddHours(1).AddTicks(-(DateTime.Now.Ticks % TimeSpan.TicksPerSecond));
            await settings.SetValueAsync(SchedulerService.KeyLastRunTime, Format(last));
            await settings.SetValueAsync(SchedulerService.KeyNextRunTime, Format(future));
            var kept = Scheduler();
            await kept.StartAsync(4);
            // The scheduler is stopped right away, and only the state set during StartAsync is
            // checked.
            await kept.StopAsync();
            Assert.Equal((last, Format(future), 4), (kept.LastRunTime, Format(kept.NextRunTime.Value), kept.IntervalHours));
            Assert.Equal(Format(future), await settings.GetValueAsync(SchedulerService.KeyNextRunTime));

            await settings.SetValueAsync(SchedulerService.KeyNextRunTime, Format(DateTime.Now.AddHours(-1)));
            // The bounds bracket the call: the new time must fall between two minutes after the
            // moment before start and two minutes after the stop.
            var before = DateTime.Now.AddMinutes(2);
            var moved = Scheduler();
            await moved.StartAsync(4);
            await moved.StopAsync();
            Assert.InRange(moved.NextRunTime.Value, before, DateTime.Now.AddMinutes(2));
            Assert.Equal(Format(moved.NextRunTime.Value), await settings.GetValueAsync(SchedulerService.KeyNextRunTime));
        }
    }
}
