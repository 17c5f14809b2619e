/*
 * Windows service shell that hands the hourly update work to UpdateService. OnStart does the work
 * on a separate background thread so the start request returns right away, and it logs any failure
 * to create or start the worker. OnStop disposes the worker's timer and clears the reference, so a
 * later start builds a fresh worker.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Solritro.Updater.Services;
using Solritro.Updater.Helpers;
using NLog;

namespace Solritro.Updater
{
    public partial class Service : ServiceBase
    {
        private UpdateService worker;

        public Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            new Thread(() => {
                try
                {
                    // As a background thread it does not keep the process alive by itself.
                    Thread.CurrentThread.IsBackground = true;

                    if (worker == null)
                    {
                        worker = new UpdateService();
                    }
                    worker.Start();
                }
                catch (Exception ex)
                {
                    ex.TraceError(LogManager.GetCurrentClassLogger());
                }
            }).Start();
        }


        protected override void OnStop()
        {
            if (worker != null)
            {
                worker.Stop();
                worker = null;
            }

        }
    }
}
