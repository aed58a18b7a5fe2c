// Stand-in for the FluentScheduler library (not served here): only the members the program calls.
// JobManager.Initialize runs each job a Registry scheduled every n seconds on a timer, never two
// runs of one job at once.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FluentScheduler
{
    public interface IJob
    {
        void Execute();
    }

    public class Registry
    {
        internal readonly List<Schedule> Schedules = new List<Schedule>();

        /// <summary>
        /// The body is empty in this stub, unlike FluentScheduler, where it makes the registry's
        /// jobs non-reentrant. Here, Initialize skips overlapping runs of every job whether or not
        /// this is called.
        /// </summary>
        public void NonReentrantAsDefault()
        {
        }

        public Schedule Schedule<T>() where T : IJob, new()
        {
            var schedule = new Schedule(() => new T());
            Schedules.Add(schedule);
            return schedule;
        }
    }

    public class Schedule
    {
        internal readonly Func<IJob> Job;
        internal int Interval;

        internal Schedule(Func<IJob> job)
        {
            Job = job;
        }

        public TimeUnit ToRunEvery(int interval)
        {
            Interval = interval;
            return new TimeUnit(this);
        }
    }

    public class TimeUnit
    {
        private readonly Schedule schedule;

        internal TimeUnit(Schedule schedule)
        {
            this.schedule = schedule;
        }

        public void Seconds()
        {
            schedule.Interval *= 1000;
        }
    }

    public static class JobManager
    {
        private static readonly List<Timer> timers = new List<Timer>();

        public static void Initialize(Registry registry)
        {
            foreach (var schedule in registry.Schedules)
            {
                int running = 0;
                timers.Add(new Timer(_ =>
                {
                    if (Interlocked.Exchange(ref running, 1) == 1)
                        return;
                    try { schedule.Job().Execute(); }
                    catch (Exception ex) { Console.WriteLine(ex); }
                    finally { running = 0; }
                }, null, schedule.Interval, schedule.Interval));
            }
        }
    }
}
