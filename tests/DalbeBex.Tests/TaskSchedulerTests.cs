/*
 * Checks TriggerItem's next-firing rules after each item makes a round trip through XmlSerializer,
 * and checks that a running TaskScheduler fires a due item once and skips one whose time had
 * passed before it was enabled.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using TaskScheduler = UIFunctionality.Common.TaskScheduler;

namespace DalbeBex.Tests
{
    /// <summary>
    /// The rules go through XML as DalbeBex.PsqlToXML hands the items on. Items that start in
    /// 2101 do not depend on today's date.
    /// </summary>
    public class TaskSchedulerTests
    {
        /// <summary>
        /// Because the first Wednesday after this date is the 5th, this date is a Saturday, which
        /// the weekly and monthly cases below rely on.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2101, 1, 1);
        private static readonly TimeSpan TimeOfDay = new TimeSpan(10, 30, 0);

        /// <summary>
        /// TriggerTime's date is never used; only its time of day, 10:30, is added to each selected
        /// date.
        /// </summary>
        private static TaskScheduler.TriggerItem NewItem(DateTime startDate, DateTime endDate)
        {
            return new TaskScheduler.TriggerItem
            {
                TagName = "job",
                Tag = "/notebooks/job.ipynb",
                JobId = "job",
                StartDate = startDate,
                EndDate = endDate,
                TriggerTime = new DateTime(2000, 1, 1) + TimeOfDay,
                Enabled = true
            };
        }

        /// <summary>
        /// Serializes a one-item collection and reads it back with FromXML, so a setting lost in
        /// XML changes the answer; the next firing is then counted from DateTime.Now.
        /// </summary>
        private static DateTime NextThroughXml(TaskScheduler.TriggerItem item)
        {
            TaskScheduler.TriggerItemCollection items = new TaskScheduler.TriggerItemCollection();
            items.Add(item);
            XmlSerializer serializer = new XmlSerializer(items.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, items);
                return TaskScheduler.TriggerItemCollection.FromXML(writer.ToString())[0].GetNextTriggerDateTime();
            }
        }

        [Fact]
        public void OneTimeOnlyAndDailyIntervalSelectTheirDates()
        {
            TaskScheduler.TriggerItem once = NewItem(Start, Start.AddYears(1));
            once.TriggerSettings.OneTimeOnly.Active = true;
            // Only the date part of OneTimeOnly.Date counts, so 23:59 still gives a firing at
            // 10:30 on the 4th.
            once.TriggerSettings.OneTimeOnly.Date = new DateTime(2101, 3, 4, 23, 59, 0);
            Assert.Equal(new DateTime(2101, 3, 4) + TimeOfDay, NextThroughXml(once));

            // Every third day counted from StartDate: two days ago, then tomorrow.
            TaskScheduler.TriggerItem daily = NewItem(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(30));
            daily.TriggerSettings.Daily.Interval = 3;
            Assert.Equal(DateTime.Today.AddDays(1) + TimeOfDay, NextThroughXml(daily));

            // With interval 0 and no other setting, no date is selected, so the search ends with
            // MaxValue.
            daily.TriggerSettings.Daily.Interval = 0;
            Assert.Equal(DateTime.MaxValue, NextThroughXml(daily));
        }

        [Fact]
        public void WeeklyAndDaysOfMonthSelectTheirDates()
        {
            TaskScheduler.TriggerItem weekly = NewItem(Start, Start.AddYears(1));
            // From Saturday the 1st, the first Wednesday is the 5th.
            weekly.TriggerSettings.Weekly.DaysOfWeek[(int)DayOfWeek.Wednesday] = true;
            Assert.Equal(new DateTime(2101, 1, 5) + TimeOfDay, NextThroughXml(weekly));

            TaskScheduler.TriggerItem monthly = NewItem(Start, Start.AddYears(1));
            monthly.TriggerSettings.Monthly.Month[1] = true;
            monthly.TriggerSettings.Monthly.DaysOfMonth[14] = true;
            Assert.Equal(new DateTime(2101, 2, 15) + TimeOfDay, NextThroughXml(monthly));

            monthly.TriggerSettings.Monthly.DaysOfMonth[14] = false;
            // Month[1] is February, and DaysOfMonth[31] picks its last day, the 28th, since 2101
            // is not a leap year.
            monthly.TriggerSettings.Monthly.DaysOfMonth[31] = true;
            Assert.Equal(new DateTime(2101, 2, 28) + TimeOfDay, NextThroughXml(monthly));

            // February has no 30th, so this never fires, even with no end date.
            monthly.EndDate = DateTime.MaxValue;
            monthly.TriggerSettings.Monthly.DaysOfMonth[31] = false;
            // DaysOfMonth[29] is the 30th; with EndDate at MaxValue the search stops after
            // GregorianCycleDays days and returns MaxValue.
            monthly.TriggerSettings.Monthly.DaysOfMonth[29] = true;
            Assert.Equal(DateTime.MaxValue, NextThroughXml(monthly));
        }

        [Fact]
        public void WeekDayOfMonthSelectsTheNthAndTheLastOccurrence()
        {
            TaskScheduler.TriggerItem second = NewItem(Start, Start.AddYears(1));
            second.TriggerSettings.Monthly.Month[2] = true;
            second.TriggerSettings.Monthly.WeekDay.DayOfWeek[(int)DayOfWeek.Monday] = true;
            // March 2101 starts on a Tuesday, so its Mondays are the 7th and the 14th, and (14 -
            // 1) / 7 = 1 picks WeekNumber[1].
            second.TriggerSettings.Monthly.WeekDay.WeekNumber[1] = true;
            Assert.Equal(new DateTime(2101, 3, 14) + TimeOfDay, NextThroughXml(second));

            TaskScheduler.TriggerItem last = NewItem(Start, Start.AddYears(1));
            last.TriggerSettings.Monthly.Month[2] = true;
            last.TriggerSettings.Monthly.WeekDay.DayOfWeek[(int)DayOfWeek.Friday] = true;
            // March's Fridays are the 4th, 11th, 18th and 25th; only the 25th passes 25 + 7 > 31,
            // so it is the last one.
            last.TriggerSettings.Monthly.WeekDay.WeekNumber[4] = true;
            Assert.Equal(new DateTime(2101, 3, 25) + TimeOfDay, NextThroughXml(last));
        }

        [Fact]
        public void NothingFiresPastEndDateOrWhenDisabled()
        {
            TaskScheduler.TriggerItem item = NewItem(Start, new DateTime(2101, 3, 3));
            item.TriggerSettings.OneTimeOnly.Active = true;
            item.TriggerSettings.OneTimeOnly.Date = new DateTime(2101, 3, 4);
            // EndDate counts by date and is included, so ending on the 3rd drops the firing on the
            // 4th, while ending on the 4th keeps it.
            Assert.Equal(DateTime.MaxValue, NextThroughXml(item));

            item.EndDate = new DateTime(2101, 3, 4);
            Assert.Equal(new DateTime(2101, 3, 4) + TimeOfDay, NextThroughXml(item));

            item.Enabled = false;
            Assert.Equal(DateTime.MaxValue, NextThroughXml(item));
        }

        [Fact]
        public void EnabledSchedulerFiresADueItemOnceAndDoesNotMakeUpAPastOne()
        {
            // The timer raises its handler on thread-pool threads, so the counts are updated with
            // Interlocked.
            int dueFired = 0;
            int pastFired = 0;
            TaskScheduler scheduler = new TaskScheduler();
            // Both items fire on today's date at these exact times, one 1.5 s ahead and one 1 s in
            // the past.
            DateTime due = DateTime.Now.AddSeconds(1.5);
            DateTime past = DateTime.Now.AddSeconds(-1);
            TaskScheduler.TriggerItemCollection items = new TaskScheduler.TriggerItemCollection();
            foreach (DateTime time in new[] { due, past })
            {
                TaskScheduler.TriggerItem item = NewItem(time.Date, time.Date);
                item.TriggerTime = time;
                item.TriggerSettings.OneTimeOnly.Active = true;
                item.TriggerSettings.OneTimeOnly.Date = time.Date;
                items.Add(item);
            }
            scheduler.TriggerItems.AddRange(items, (sender, e) =>
            {
                if (e.Item == items[0]) Interlocked.Increment(ref dueFired);
                else Interlocked.Increment(ref pastFired);
            });

            // Enabling sets every item's checkedUntil to now, so the past item's time is never
            // later than it and is not picked up, while the due one fires on the first tick after
            // its time.
            scheduler.Enabled = true;
            // Four seconds give several 500 ms ticks after the due time, each searching only after
            // the previous check, so a second firing would show as a count of 2.
            Thread.Sleep(4000);
            scheduler.Enabled = false;

            Assert.Equal(1, dueFired);
            Assert.Equal(0, pastFired);
        }
    }
}
