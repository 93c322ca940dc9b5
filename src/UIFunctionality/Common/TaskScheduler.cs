using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace UIFunctionality.Common
{
    /// <summary>
    /// Fires each enabled trigger item at its trigger time of day on every date that its
    /// settings select. While the scheduler is enabled, a timer compares the items with the clock
    /// about twice a second.
    /// </summary>
    public class TaskScheduler
    {
        #region file declaration
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(500);
        #endregion

        public TaskScheduler()
        {
            TriggerItems = new TriggerItemCollection();
            _timer.Elapsed += (sender, e) => CheckTriggerItems();
        }

        public TriggerItemCollection TriggerItems { get; }

        /// <summary>
        /// Enabling starts from the present: a firing whose time passed before is not made up.
        /// </summary>
        public bool Enabled
        {
            get { return _timer.Enabled; }
            set
            {
                lock (TriggerItems)
                {
                    if (value && !_timer.Enabled)
                    {
                        DateTime now = DateTime.Now;
                        foreach (TriggerItem item in TriggerItems)
                        {
                            item.checkedUntil = now;
                        }
                    }
                    _timer.Enabled = value;
                }
            }
        }

        /// <summary>
        /// Fires each item whose next firing after the last check has come, so each firing
        /// happens once. The handlers run after the lock is left.
        /// </summary>
        private void CheckTriggerItems()
        {
            List<TriggerItem> dueItems = new List<TriggerItem>();
            lock (TriggerItems)
            {
                DateTime now = DateTime.Now;
                foreach (TriggerItem item in TriggerItems)
                {
                    if (item.NextTriggerAfter(item.checkedUntil, now.Date) <= now)
                    {
                        dueItems.Add(item);
                    }
                    item.checkedUntil = now;
                }
            }
            foreach (TriggerItem item in dueItems)
            {
                item.Fire(this);
            }
        }

        #region TriggerItemCollection
        public class TriggerItemCollection : List<TriggerItem>
        {
            /// <summary>
            /// Adds each item and attaches the handler to its firing.
            /// </summary>
            public void AddRange(TriggerItemCollection items, EventHandler<OnTriggerEventArgs> handler)
            {
                foreach (TriggerItem item in items)
                {
                    item.OnTrigger += handler;
                    Add(item);
                }
            }

            /// <summary>
            /// Reads what XmlSerializer writes for a collection.
            /// </summary>
            public static TriggerItemCollection FromXML(string xml)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TriggerItemCollection));
                using (StringReader reader = new StringReader(xml))
                {
                    return (TriggerItemCollection)serializer.Deserialize(reader);
                }
            }
        }
        #endregion

        #region TriggerItem
        /// <summary>
        /// One job: it fires at TriggerTime's time of day on each date from StartDate's date to
        /// EndDate's date, both included, that any of its settings selects. The next firing is
        /// worked out when asked, so the order in which XML sets the properties does not matter.
        /// </summary>
        public class TriggerItem
        {
            /// <summary>
            /// Weekdays and month lengths repeat every 400 Gregorian years, and a daily interval
            /// is shorter, so a span this long without a firing has none to come.
            /// </summary>
            private const int GregorianCycleDays = 146097;

            internal DateTime checkedUntil;

            public event EventHandler<OnTriggerEventArgs> OnTrigger;

            public object TagName { get; set; }
            public object Tag { get; set; }
            public string JobId { get; set; }
            public bool IsWindow { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public DateTime TriggerTime { get; set; }
            public bool Enabled { get; set; }
            public TriggerSettings TriggerSettings { get; set; } = new TriggerSettings();

            /// <summary>
            /// The next firing from now, or DateTime.MaxValue when the item is disabled or no
            /// firing is left.
            /// </summary>
            public DateTime GetNextTriggerDateTime()
            {
                return NextTriggerAfter(DateTime.Now, EndDate.Date);
            }

            /// <summary>
            /// The first firing later than after on a date up to lastDate, or DateTime.MaxValue.
            /// </summary>
            internal DateTime NextTriggerAfter(DateTime after, DateTime lastDate)
            {
                if (!Enabled)
                {
                    return DateTime.MaxValue;
                }
                DateTime date = after.Date > StartDate.Date ? after.Date : StartDate.Date;
                DateTime last = lastDate < EndDate.Date ? lastDate : EndDate.Date;
                for (int day = 0; date <= last && day <= GregorianCycleDays; day++, date = date.AddDays(1))
                {
                    DateTime trigger = date + TriggerTime.TimeOfDay;
                    if (trigger > after && TriggerSettings.Selects(date, StartDate.Date))
                    {
                        return trigger;
                    }
                }
                return DateTime.MaxValue;
            }

            internal void Fire(TaskScheduler scheduler)
            {
                OnTrigger?.Invoke(scheduler, new OnTriggerEventArgs(this));
            }
        }
        #endregion

        #region TriggerSettings
        /// <summary>
        /// The ways a date is selected; a date that any of them selects fires. A new item has
        /// every array allocated and false.
        /// </summary>
        public class TriggerSettings
        {
            public OneTimeOnlySettings OneTimeOnly { get; set; } = new OneTimeOnlySettings();
            public DailySettings Daily { get; set; } = new DailySettings();
            public WeeklySettings Weekly { get; set; } = new WeeklySettings();
            public MonthlySettings Monthly { get; set; } = new MonthlySettings();

            internal bool Selects(DateTime date, DateTime startDate)
            {
                int daysInMonth = DateTime.DaysInMonth(date.Year, date.Month);
                int weekOfMonth = (date.Day - 1) / 7;
                bool weekDaySelected = Monthly.WeekDay.DayOfWeek[(int)date.DayOfWeek]
                    && ((weekOfMonth < 4 && Monthly.WeekDay.WeekNumber[weekOfMonth]) || (Monthly.WeekDay.WeekNumber[4] && date.Day + 7 > daysInMonth));
                return (OneTimeOnly.Active && date == OneTimeOnly.Date.Date)
                    || (Daily.Interval > 0 && (date - startDate).Days % Daily.Interval == 0)
                    || Weekly.DaysOfWeek[(int)date.DayOfWeek]
                    || (Monthly.Month[date.Month - 1]
                        && (Monthly.DaysOfMonth[date.Day - 1] || (Monthly.DaysOfMonth[31] && date.Day == daysInMonth) || weekDaySelected));
            }
        }

        public class OneTimeOnlySettings
        {
            public bool Active { get; set; }
            public DateTime Date { get; set; }
        }

        /// <summary>
        /// Interval n selects StartDate and every n-th day after it; 0 selects nothing.
        /// </summary>
        public class DailySettings
        {
            public ushort Interval { get; set; }
        }

        /// <summary>
        /// DaysOfWeek is indexed by DayOfWeek, 0 being Sunday.
        /// </summary>
        public class WeeklySettings
        {
            public bool[] DaysOfWeek { get; set; } = new bool[7];
        }

        /// <summary>
        /// Month[month - 1] chooses the months. DaysOfMonth[day - 1] chooses days, and
        /// DaysOfMonth[31] the month's last day.
        /// </summary>
        public class MonthlySettings
        {
            public bool[] Month { get; set; } = new bool[12];
            public bool[] DaysOfMonth { get; set; } = new bool[32];
            public WeekDaySettings WeekDay { get; set; } = new WeekDaySettings();
        }

        /// <summary>
        /// The weekdays in DayOfWeek whose occurrence in the month is the first to fourth with
        /// WeekNumber[0] to WeekNumber[3] set, or the last with WeekNumber[4] set.
        /// </summary>
        public class WeekDaySettings
        {
            public bool[] DayOfWeek { get; set; } = new bool[7];
            public bool[] WeekNumber { get; set; } = new bool[5];
        }
        #endregion

        #region OnTriggerEventArgs
        public class OnTriggerEventArgs : EventArgs
        {
            public OnTriggerEventArgs(TriggerItem item)
            {
                Item = item;
            }

            public TriggerItem Item { get; }
        }
        #endregion
    }
}
