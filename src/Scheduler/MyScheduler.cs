/*
 * Wraps a Quartz scheduler that fires SpawnProcessJob on a cron schedule taken from
 * Settings.Instance. The constructor obtains the scheduler and builds the job once. Schedule
 * registers the job with a trigger named "cron", while Reschedule swaps that trigger or puts the
 * scheduler on standby when cron is switched off. In both methods, a trigger that cannot be built
 * or scheduled switches CronIsActive off in the settings instead of letting the exception escape.
 */
using System;
using System.Dynamic;
using NLog;
using Quartz;
using Quartz.Impl;

namespace XmltvEnhancer.Scheduler
{
    public class MyScheduler

    {

        private IScheduler _scheduler;
        private IJobDetail _job;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public MyScheduler()
        {
            var schedFact = new StdSchedulerFactory();
            // Blocks on the task to get the scheduler synchronously; it does not fire anything
            // until Schedule or Reschedule starts it.
            _scheduler = schedFact.GetScheduler().Result;

            _job = JobBuilder.Create<SpawnProcessJob>()
                             .WithIdentity("XmltvGrabberJob")
                             .Build();

        }

        public void Schedule()
        {

            // With cron off, the scheduler is never started and no job is registered.
            if (!Settings.Instance.CronIsActive)
                return;

            _scheduler.Start();

            try
            {
                ITrigger trigger = CreateTrigger();

                _scheduler.ScheduleJob(_job, trigger).Wait();

                Logger.Info("Scheduler Started.");
            }
            catch (Exception ex)
            {
                Settings.Instance.CronIsActive = false;
                Logger.WarnException("Failed to Create Trigger, deactivating cron", ex);
            }

        }


        private ITrigger CreateTrigger()
        
        {
            if (string.IsNullOrEmpty(Settings.Instance.CronExpression))
            {
                // Quartz cron fields are seconds, minutes, hours, day of month, month and day of
                // week, so this default fires every day at 20:00:00; it is also written back into
                // the settings.
                Settings.Instance.CronExpression = "0 0 20 * * ?";
            }
            return TriggerBuilder.Create()
                                 .WithCronSchedule(Settings.Instance.CronExpression)
                                 .WithIdentity("cron")
                                 .Build();
        }


        public void Reschedule()
        {

            if (!Settings.Instance.CronIsActive)
            {
                // Standby pauses firing but keeps the job and trigger registered, so a later call
                // with cron active starts them again.
                _scheduler.Standby();
                Logger.Info("Scheudler now on standby");
                return;
            }

            _scheduler.Start();
            
            try
            {
                ITrigger trigger = CreateTrigger();
                 // This replaces an existing "cron" trigger; where Schedule never registered
                 // the job, it is scheduled now.
                 if (_scheduler.RescheduleJob(new TriggerKey("cron"), trigger).Result == null)
                     _scheduler.ScheduleJob(_job, trigger).Wait();

             Logger.Info("Rescheduled");
            }

        catch (Exception ex)
        {
             Settings.Instance.CronIsActive = false;
             Logger.WarnException("Failed to Create Trigger, deactivating cron",ex);
        }
    }
}
}
