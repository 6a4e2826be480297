/*
 * Turns a stream of in/out readings into per-window traffic totals for a chart. Each RecordSample
 * or RecordSampleRaw call converts a reading by the ChartUnit factor, takes the clamped difference
 * from the previous reading, and adds it to a running total for every RefreshInterval while
 * ticking that interval's countdown. When a countdown reaches zero, the total is appended to that
 * interval's history, which is capped at 60 entries. If the interval matches ChartDuration, the
 * total is also published through CurrentSpeed and flagged by IsDirty. SetScale rescales stored
 * values and makes the next RecordSample only set the baseline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace ___codefort
{
    public sealed class SpeedChart : DependencyObject
    {
        /// <summary>
        /// Last converted reading, kept in chart units; each delta is measured from it.
        /// </summary>
        private SeriesData previousSample;
        /// <summary>
        /// Closed-window totals for each interval, oldest first, at most 60 each; the newest may be
        /// the same object held by CurrentSpeed.
        /// </summary>
        private Dictionary<RefreshInterval, Collection<SeriesData>> history;
        /// <summary>
        /// Sum of deltas for the window still open in each interval; it is replaced by a new object
        /// when the window closes.
        /// </summary>
        private Dictionary<RefreshInterval, SeriesData> accumulated;
        /// <summary>
        /// Calls left before each interval's window closes; it drops by one per recorded sample.
        /// </summary>
        private Dictionary<RefreshInterval, int> countdown;
        private bool isDirty;
        /// <summary>
        /// Set by SetScale so that the next RecordSample rebuilds previousSample instead of
        /// computing a delta.
        /// </summary>
        private bool resetBaseline;
        public static readonly DependencyProperty CurrentSpeedProperty;

        public Dictionary<RefreshInterval, Collection<SeriesData>> HistoryByPeriod
        {
            get
            {
                return this.history;
            }
        }

        public bool IsDirty
        {
            get
            {
                return this.isDirty;
            }
        }

        public SeriesData CurrentSpeed
        {
            get
            {
                return (SeriesData)this.GetValue(CurrentSpeedProperty);
            }
            set
            {
                this.SetValue(CurrentSpeedProperty, value);
            }
        }

        static SpeedChart()
        {
            // Registered without metadata, so the property default is null until the constructor
            // assigns it.
            SpeedChart.CurrentSpeedProperty = DependencyProperty.Register("CurrentSpeed", typeof(SeriesData), typeof(SpeedChart));
        }

        public SpeedChart()
        {
            // All three dictionaries need an entry for every RefreshInterval value, because the
            // record loops index them by each value that Enum.GetValues returns and a missing key
            // would throw.
            this.history = new Dictionary<RefreshInterval, Collection<SeriesData>>();
            this.history.Add(RefreshInterval.OneMinute, new Collection<SeriesData>());
            this.history.Add(RefreshInterval.TenMinutes, new Collection<SeriesData>());
            this.history.Add(RefreshInterval.ThirtyMinutes, new Collection<SeriesData>());
            this.history.Add(RefreshInterval.OneHour, new Collection<SeriesData>());
            this.history.Add(RefreshInterval.FiveHours, new Collection<SeriesData>());
            this.accumulated = new Dictionary<RefreshInterval, SeriesData>();
            this.accumulated.Add(RefreshInterval.OneMinute, new SeriesData());
            this.accumulated.Add(RefreshInterval.TenMinutes, new SeriesData());
            this.accumulated.Add(RefreshInterval.ThirtyMinutes, new SeriesData());
            this.accumulated.Add(RefreshInterval.OneHour, new SeriesData());
            this.accumulated.Add(RefreshInterval.FiveHours, new SeriesData());
            this.countdown = new Dictionary<RefreshInterval, int>();
            // The first windows last 1, 10, 30, 60 and 300 calls; after a window closes, its
            // countdown restarts from the enum's numeric value divided by 60.
            this.countdown.Add(RefreshInterval.OneMinute, 1);
            this.countdown.Add(RefreshInterval.TenMinutes, 10);
            this.countdown.Add(RefreshInterval.ThirtyMinutes, 30);
            this.countdown.Add(RefreshInterval.OneHour, 60);
            this.countdown.Add(RefreshInterval.FiveHours, 300);
            this.CurrentSpeed = new SeriesData();
            this.previousSample = new SeriesData();
        }

        /// <summary>
        /// Multiplies every kept value by the scale when the chart unit changes: the history of each
        /// window and the running window totals; the next reading sets the baseline. History entries
        /// are replaced by scaled copies, so the object held in CurrentSpeed is not scaled here; its
        /// caller scales it.
        /// </summary>
        public void SetScale(double scale)
        {
            foreach (RefreshInterval interval in Enum.GetValues(typeof(RefreshInterval)))
            {
                Collection<SeriesData> series = this.history[interval];
                for (int i = 0; i < series.Count; i++)
                {
                    SeriesData scaled = new SeriesData();
                    scaled.In = series[i].In * scale;
                    scaled.Out = series[i].Out * scale;
                    series[i] = scaled;
                }
                // Running totals are scaled in place, so the open window keeps its progress under
                // the new unit.
                this.accumulated[interval].In = this.accumulated[interval].In * scale;
                this.accumulated[interval].Out = this.accumulated[interval].Out * scale;
            }
            // previousSample is still in the old unit, so subtracting the next reading from it
            // would mix units.
            this.resetBaseline = true;
        }

        /// <summary>
        /// Converts a reading with the same factors as RecordSample and stores it as the new
        /// baseline without adding any delta; the passed sample itself is left unchanged.
        /// </summary>
        public void ApplyUnitScale(SeriesData sample)
        {
            miralio.App_Code.AppSettings appSettings = Application.Current.Resources["appSettings"] as miralio.App_Code.AppSettings;
            double unitFactor = 0.0;

            // Any unit other than the exact string kbps gets 8E-06; kbps gets 0.0078125, which is
            // 8/1024.
            if (appSettings.ChartUnit != "kbps")
            {
                unitFactor = 8E-06;
            }
            else
            {
                unitFactor = 0.0078125;
            }

            this.previousSample.In = sample.In * unitFactor;
            this.previousSample.Out = sample.Out * unitFactor;
        }

        public void RecordSample(SeriesData sample)
        {
            // Cleared on every call, so IsDirty reports only whether this call closed the
            // displayed window.
            this.isDirty = false;
            // The first reading after SetScale only sets the baseline: no delta is added and no
            // countdown ticks.
            if (this.resetBaseline)
            {
                this.resetBaseline = false;
                this.ApplyUnitScale(sample);
                return;
            }
            miralio.App_Code.AppSettings appSettings = Application.Current.Resources["appSettings"] as miralio.App_Code.AppSettings;
            double unitFactor = 0.0;

            if (appSettings.ChartUnit != "kbps")
            {
                unitFactor = 8E-06;
            }
            else
            {
                unitFactor = 0.0078125;
            }

            // Scales the caller's object in place; the scaled values then become the new baseline
            // below.
            sample.In = sample.In * unitFactor;
            sample.Out = sample.Out * unitFactor;
            SeriesData delta = new SeriesData();

            // A zero or negative reading yields no delta, and a drop below the previous reading is
            // clamped to zero. Example: with a previous value of 5.0, a reading of 7.5 gives 2.5
            // and a reading of 3.0 gives 0.
            if (sample.In > 0.0)
            {
                delta.In = sample.In - this.previousSample.In;
            }
            else
            {
                delta.In = 0.0;
            }

            if (delta.In < 0.0)
            {
                delta.In = 0.0;
            }

            if (sample.Out > 0.0)
            {
                delta.Out = sample.Out - this.previousSample.Out;
            }
            else
            {
                delta.Out = 0.0;
            }

            if (delta.Out < 0.0)
            {
                delta.Out = 0.0;
            }

            // If the main window's update checker reports no internet connection, the delta is
            // dropped. Any exception here, including one from a null window, is swallowed and the
            // computed delta is kept.
            try
            {
                MainWindow window = Application.Current.MainWindow as MainWindow;
                window.UpdateChecker.Refresh();

                if (!window.UpdateChecker.IsInternetAvailable)
                {
                    delta.In = 0.0;
                    delta.Out = 0.0;
                }
            }
            catch { };

            // The baseline advances even when the delta was zeroed, so traffic during an offline
            // spell is never counted later.
            this.previousSample.In = sample.In;
            this.previousSample.Out = sample.Out;

            // Every interval gets the same delta and loses one tick before any window is closed.
            foreach (RefreshInterval interval in Enum.GetValues(typeof(RefreshInterval)))
            {
                this.accumulated[interval].In = this.accumulated[interval].In + delta.In;
                this.accumulated[interval].Out = this.accumulated[interval].Out + delta.Out;
                this.countdown[interval] = this.countdown[interval] - 1;
            }

            // Example: TenMinutes starts at 10, so on the tenth recorded call its sum of ten
            // deltas is appended, its countdown restarts and a fresh total begins.
            foreach (RefreshInterval interval in Enum.GetValues(typeof(RefreshInterval)))
            {
                if (this.countdown[interval] == 0)
                {
                    this.countdown[interval] = (int)interval / 60;

                    // Keeps at most 60 points by dropping the oldest first.
                    if (this.history[interval].Count >= 60)
                    {
                        this.history[interval].RemoveAt(0);
                    }

                    this.history[interval].Add(this.accumulated[interval]);

                    // ChartDuration is compared with the enum's numeric value; only the matching
                    // interval publishes, and it publishes the same object just added to history.
                    if ((int)interval == appSettings.ChartDuration)
                    {
                        this.isDirty = true;
                        this.CurrentSpeed = this.accumulated[interval];
                    }

                    // A new object is needed because the old one is now held by history and
                    // possibly by CurrentSpeed.
                    this.accumulated[interval] = new SeriesData();
                }
            }
        }

        /// <summary>
        /// Accumulates the same way as RecordSample, but ignores the reset flag, skips the internet
        /// check and uses 0.008 (8/1000) for kbps.
        /// </summary>
        public void RecordSampleRaw(SeriesData sample)
        {
            this.isDirty = false;

            miralio.App_Code.AppSettings appSettings = Application.Current.Resources["appSettings"] as miralio.App_Code.AppSettings;
            double unitFactor = 0.0;

            if (appSettings.ChartUnit != "kbps")
            {
                unitFactor = 8E-06;
            }
            else
            {
                unitFactor = 0.008;
            }

            sample.In = sample.In * unitFactor;
            sample.Out = sample.Out * unitFactor;

            SeriesData delta = new SeriesData();

            // A counter that went backwards gives no delta, as in RecordSample.
            if (sample.In > 0.0)
            {
                delta.In = sample.In - this.previousSample.In;
            }
            else
            {
                delta.In = 0.0;
            }

            if (delta.In < 0.0)
            {
                delta.In = 0.0;
            }

            if (sample.Out > 0.0)
            {
                delta.Out = sample.Out - this.previousSample.Out;
            }
            else
            {
                delta.Out = 0.0;
            }

            if (delta.Out < 0.0)
            {
                delta.Out = 0.0;
            }

            this.previousSample.In = sample.In;
            this.previousSample.Out = sample.Out;

            foreach (RefreshInterval interval in Enum.GetValues(typeof(RefreshInterval)))
            {
                this.accumulated[interval].In = this.accumulated[interval].In + delta.In;
                this.accumulated[interval].Out = this.accumulated[interval].Out + delta.Out;
                this.countdown[interval] = this.countdown[interval] - 1;
            }

            foreach (RefreshInterval interval in Enum.GetValues(typeof(RefreshInterval)))
            {
                if (this.countdown[interval] == 0)
                {
                    this.countdown[interval] = (int)interval / 60;

                    if (this.history[interval].Count >= 60)
                    {
                        this.history[interval].RemoveAt(0);
                    }

                    this.history[interval].Add(this.accumulated[interval]);

                    if ((int)interval == appSettings.ChartDuration)
                    {
                        this.isDirty = true;
                        this.CurrentSpeed = this.accumulated[interval];
                    }

                    this.accumulated[interval] = new SeriesData();
                }
            }
        }
    }
}
