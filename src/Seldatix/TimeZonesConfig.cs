using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;

namespace Seldatix
{
    [Designer("System.Windows.Forms.Design.ParentControlDesigner, System.Design",
                  typeof(System.ComponentModel.Design.IDesigner)),
    ]

    public class TimeZonesConfig : IEnumerable
    {

        string smonth;
        string emonth;
        string sweek;
        string eweek;
        string sday;
        string eday;
        string dlschange;
        string stime;
        string etime;
        string sdate;
        string edate;

        string _TZString;
        ReadOnlyCollection<TimeZoneInfo> timeZonesCollection;

        public TimeZonesConfig()
        {
            timeZonesCollection = TimeZoneInfo.GetSystemTimeZones();
            GetEnumerator();
        }



        [Browsable(true)]
        public string TZString
        {
            get { return _TZString; }
            set
            {
                _TZString = value;
            }
        }

        /// <summary>
        /// Yields display names in the order the system returns its time zones. The constructor
        /// calls this without iterating, so nothing runs at that point.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (TimeZoneInfo timeZoner in timeZonesCollection)
            {
                yield return (timeZoner.DisplayName);
            }

        }

        /// <summary>
        /// When there are no rules, every field is reset to its default, which means no DST.
        /// </summary>
        private void FetchAdjustmentRules(TimeZoneInfo timeZone)
        {
            // Get the set of time adjustment rules in effect for the time zone.
            TimeZoneInfo.AdjustmentRule[] rules = timeZone.GetAdjustmentRules();
            if (rules.Length == 0)
            {
                sdate = "00000000"; edate = "99991231"; smonth = "00"; emonth = "00";
                sweek = "0"; eweek = "0"; sday = "0"; eday = "0"; dlschange = "0000"; stime = "00:00"; etime = "00:00";
                return;
            }
            // Initialize the parsing variables.
            sdate = "00000000"; edate = "99991231"; smonth = "00"; emonth = "00";
            sweek = "0"; eweek = "0"; sday = "0"; eday = "0"; dlschange = "0000"; stime = "00:00"; etime = "00:00";

            // Iterate the set of time adjustment rules.
            bool moreThanOne = false;
            if (rules.Length > 1)
                moreThanOne = true;

            foreach (TimeZoneInfo.AdjustmentRule r in rules)
            {
                if (moreThanOne)
                {
                    DateTime tempdt = DateTime.Today;

                    // With several rules, any rule that has already ended is skipped. The first
                    // rule still in effect or still to come wins, because of the break at the end
                    // of the loop.
                    if (r.DateStart < tempdt && r.DateEnd <= tempdt)
                    {
                        continue;
                    }
                }


                // Take the start and end dates for the adjustment rule.
                sdate = r.DateStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The fixed "yyyy-MM-dd" form does not follow the current culture, so removing "-"
                // always gives an eight-digit date.
                sdate = sdate.Replace("-", "");

                edate = r.DateEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                edate = edate.Replace("-", "");

                // Get the DST time change value and convert that time to minutes.
                int dstHours = r.DaylightDelta.Hours;
                int dstMinutes = r.DaylightDelta.Minutes;
                // For example, a one-hour delta gives 60 and a 30-minute delta gives 30. Values
                // are not padded, so 60 is written as "60", while the default is "0000".
                dlschange = ((dstHours * 60) + dstMinutes).ToString();


                // Get the transition rule for the start of DST.
                TimeZoneInfo.TransitionTime dstStart = r.DaylightTransitionStart;

                // If the transition time is fixed, display it and take the week and the day of the
                // week that its date falls on in the rule's first year. Otherwise, take the day of
                // the week and the month in which the transition occurs.
                if (dstStart.IsFixedDateRule)
                {
                    Console.WriteLine("M {0} D {1} kl {2:t}", dstStart.Month, dstStart.Day, dstStart.TimeOfDay);
                    DayOfWeek fixedDay = new DateTime(r.DateStart.Year, dstStart.Month, dstStart.Day).DayOfWeek;
                    smonth = dstStart.Month.ToString("D2");
                    sweek = ((dstStart.Day - 1) / 7 + 1).ToString();
                    sday = (fixedDay == DayOfWeek.Sunday ? 7 : (int)fixedDay).ToString();
                    stime = dstStart.TimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
                else
                {
                    smonth = dstStart.Month.ToString("D2");
                    sweek = dstStart.Week.ToString();
                    int dayOfWeek = (int)dstStart.DayOfWeek;
                    // DayOfWeek counts Sunday as 0. The device string expects Monday as 1 through
                    // Sunday as 7, so Sunday is mapped to 7.
                    if (dayOfWeek == 0)
                        dayOfWeek = 7;
                    sday = dayOfWeek.ToString();
                    // MonthHandling reads fixed positions 0–1 and 3–4 from this value, so it is
                    // written in the two-digit "HH:mm" form whatever the current culture.
                    stime = dstStart.TimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture);
                }

                // Get the transition rule for the end of DST.
                TimeZoneInfo.TransitionTime dstEnd = r.DaylightTransitionEnd;
                if (dstEnd.IsFixedDateRule)
                {
                    Console.WriteLine("M {0} D {1} kl {2:t}", dstEnd.Month, dstEnd.Day, dstEnd.TimeOfDay);
                    DayOfWeek fixedDay = new DateTime(r.DateStart.Year, dstEnd.Month, dstEnd.Day).DayOfWeek;
                    emonth = dstEnd.Month.ToString("D2");
                    eweek = ((dstEnd.Day - 1) / 7 + 1).ToString();
                    eday = (fixedDay == DayOfWeek.Sunday ? 7 : (int)fixedDay).ToString();
                    etime = dstEnd.TimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
                else
                {
                    emonth = dstEnd.Month.ToString("D2");
                    eweek = dstEnd.Week.ToString();
                    int dayOfWeek = (int)dstEnd.DayOfWeek;
                    if (dayOfWeek == 0)
                        dayOfWeek = 7;
                    eday = dayOfWeek.ToString();
                    etime = dstEnd.TimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
                // Only one rule is used. Later rules are ignored.
                break;
            }
        }


        // Handle selection of the time zone to display:
        public string TimeZones_Selected(string seltz)
        {
            TimeSpan offsetTZ;
            foreach (TimeZoneInfo timeZoner in timeZonesCollection)
            {
                try
                {
                    if (timeZoner.DisplayName == seltz)
                    {
                        // This call fills every DST field, either from the zone's rules or with
                        // the no-DST defaults, so no values from an earlier selection carry over.
                        DLSHandling(timeZoner);
                        offsetTZ = timeZoner.BaseUtcOffset;
                        int tzTime = offsetTZ.Hours * 60 + offsetTZ.Minutes;
                        // "D3" only pads positive values. For example, a +05:30 offset gives
                        // "330", while -03:00 gives "-180".
                        string zTZoffset = tzTime.ToString("D3");
                        // This call can rewrite stime, etime, sday and eday, so it has to run
                        // before the string is built. The base offset passes through it unchanged.
                        offsetTZ = MonthHandling(timeZoner, offsetTZ);
                        // Fields are joined in a fixed order: start date, end date, two empty
                        // fields, start month, week, day and time, the daylight delta in minutes,
                        // the end month, week, day and time, and then the base offset in minutes.
                        // After "|" comes the display name. For example, a +01:00 zone gives "060"
                        // as the offset, and a one-hour delta gives "60".
                        _TZString = sdate + ";" + edate + "; ; ;" + smonth + ";" + sweek + ";" + sday + ";" + stime + ";" + dlschange + ";" + emonth + ";" + eweek + ";" + eday + ";" + etime + ";" + zTZoffset + "|";
                        _TZString += timeZoner.DisplayName;
                        return _TZString;
                    }

                }
                catch (FormatException fex)
                {
                    System.Windows.MessageBox.Show(timeZoner.DisplayName + " " + fex);
                   return "";

                }
            }

            return "";
        }
        /// <summary>
        /// This runs only when a start rule was found, meaning smonth is not "00". It
        /// turns stime and etime into UTC clock times and moves sday and eday back one day when the
        /// offset carries the start time over midnight.
        /// </summary>
        TimeSpan MonthHandling(TimeZoneInfo timeZoner, TimeSpan UTCOff)
        {
            // When month is different than 00 then convert times and dates to UTC format
            if (smonth != "00")
            {
                short shour, smin, ehour, emin, day;
                short secureday = 1, secureday2 = 28;
                bool timeover = false;

                // To make sure that the day difference does not change when converting to UTC,
                // the DST start and end dates have to be within safe ranges. we select
                // the safe ranges to be from the beginning and end of the month.
                if ((sweek == "1") || (sweek == "2"))
                {
                    secureday = 1;        // The one day into that month(depending on year)
                }
                if ((sweek == "4") || (sweek == "5"))
                {
                    secureday = 28;      // The last day of the month (depending on year).
                }

                if ((eweek == "1") || (eweek == "2"))
                {
                    secureday2 = 1;        // The one day into that month(depending on year)
                }
                if ((eweek == "4") || (eweek == "5"))
                {
                    secureday2 = 28;      // The last day of the month (depending on year).
                }

                // Split the time of the DST start into parts that can be used below to build realTime.
                shour = Convert.ToInt16(stime.Substring(0, 2));
                smin = Convert.ToInt16(stime.Substring(3, 2));

                // January is handled as February so that the month subtracted below stays valid.
                if (smonth == "01")
                    smonth = "02";

                if (emonth == "01")
                    emonth = "02";

                // This is set only when the offset's hours are greater than the start hour and its
                // minutes are at least the start minutes. Negative offsets never set it.
                if (UTCOff.Hours > shour)
                {
                    if (UTCOff.Minutes >= smin)
                        timeover = true;
                }
                else
                    timeover = false;


                // To ensure that the UTC convertion changes the days value, the date can't be at the end of the month
                // the behaviour is different for month that has 30 days. need secure days at the head and tail of those.
                // Create the new DST START time based on the selected timezone. seperate the
                // hours and minutes into shour, smin, ehour, emin.

                DateTime dtTime = DateTime.Now;
                // The DST starting times are converted into UTC but the month has to be subtracted with 1 to get correct conversion.
                DateTime realTime = new DateTime(dtTime.Year, Convert.ToInt16(smonth) - 1, secureday,
                    shour, smin, 0);
                realTime = TimeZoneInfo.ConvertTimeToUtc(realTime, timeZoner);

                ehour = Convert.ToInt16(etime.Substring(0, 2));
                emin = Convert.ToInt16(etime.Substring(3, 2));
                DateTime realEndTime = new DateTime(dtTime.Year, Convert.ToInt16(emonth) - 1, secureday2,
                    ehour, emin, 0);
                realEndTime = TimeZoneInfo.ConvertTimeToUtc(realEndTime, timeZoner);


                // UTCoffset is positiv. check if current day is affected by the time change in UTC.
                if (timeover)
                {
                    day = Convert.ToInt16(sday);
                    // If sday or eday is "1" (Monday), it wraps round to "7" (Sunday).
                    day -= 1;
                    if (day == 0) day = 7;
                    sday = day.ToString();

                    day = Convert.ToInt16(eday);
                    day -= 1;
                    if (day == 0) day = 7;
                    eday = day.ToString();
                }
                stime = realTime.Hour.ToString("D2") + ":" + realTime.Minute.ToString("D2");
                etime = realEndTime.Hour.ToString("D2") + ":" + realEndTime.Minute.ToString("D2");
            }
            return UTCOff;
        }
        private void DLSHandling(TimeZoneInfo timeZoner)
        {

            bool dlsSupport = timeZoner.SupportsDaylightSavingTime;
            if (dlsSupport)
            {
                FetchAdjustmentRules(timeZoner);
            }
            else
            {
                sdate = "00000000"; edate = "99991231"; smonth = "00"; emonth = "00";
                sweek = "0"; eweek = "0"; sday = "0"; eday = "0"; dlschange = "0000"; stime = "00:00"; etime = "00:00";
            }
        }
    }
}
