using System;
using System.Threading;

namespace OBDEREN.Testbench
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var tb = TbBase.CreateTb(args, "OBDEREN.Testbench", new[] { typeof(Program).Assembly });
            if (tb == null)
            {
                Console.WriteLine(TbBase.GetUsage());
                return 1;
            }

            tb.SubscribeToConsole();
            if (!tb.ParseParameters(args))
            {
                tb.Dispose();
                return 1;
            }
            // Subscribe again so that a TimeStamp parameter takes effect.
            tb.UnSubscribeConsole();
            tb.SubscribeToConsole();

            using (var done = new ManualResetEventSlim())
            {
                tb.ExecuteCommandsDoneEvent += sender => done.Set();
                tb.ExecuteCommands(true);
                // Each pass queues the next cycle before its done event, and a stop empties the
                // queue with the last done event: the run is over when the worker is idle.
                while (tb.BackgrWorker.IsBusy)
                {
                    done.Wait(200);
                    done.Reset();
                }
            }

            tb.Dispose();
            // Dispose hands the collected mail to the mail client; let it be delivered.
            while (tb.SendMailInProgress)
                Thread.Sleep(100);
            return 0;
        }
    }
}
