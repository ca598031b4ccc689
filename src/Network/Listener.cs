/*
 * Runs a polling loop on its own thread that calls the overridable prepare, receive and finalise
 * steps while the listener is enabled. A one-shot timer acts as a watchdog and fires TimerCallback
 * when no successful read has pushed it back within the failure interval. The constructor starts
 * the thread and arms the timer at once, but the thread blocks until Enable sets the start event.
 * The event is static, so every Listener instance shares it: enabling or disabling one subclass
 * starts or stops the loops of all of them.
 */
using System;
using System.Threading;
using MapRouter.Base;

namespace MapRouter.Network
{
    internal class Listener : IDisposable
    {
        private readonly int _readIntervalMs = 60000;
        private readonly int _failureDetectionIntevalMs = 120000;
  
        private Thread _listenerThread;
        protected bool IsEnabled { get; private set; }

        private Timer _waitToReportConnectionFailureTimer;

        public void Enable()
        {
            _startListeningEvent.Set();
            IsEnabled = true;
        }

        public void Disable()
        {
            _startListeningEvent.Reset();
            // A due time of 0 with period -1 fires TimerCallback once right away, so subscribers
            // get the no-data report without waiting a full interval.
            _waitToReportConnectionFailureTimer.Change(0, -1);
            IsEnabled = false;
        }

        public void Abort()
        {
            if (_listenerThread.ThreadState != ThreadState.Unstarted)
                _listenerThread.Abort();
            IsEnabled = false;
        }

        protected Listener(int readIntervalMs, int failureDetectionIntevalMs)
        {
            _readIntervalMs = readIntervalMs;
            _failureDetectionIntevalMs = failureDetectionIntevalMs;
            _listenerThread = new Thread(new ThreadStart(ListenStatusData));
            _listenerThread.Start();
            _waitToReportConnectionFailureTimer = new Timer(new TimerCallback(TimerCallback), null, _failureDetectionIntevalMs, -1);
        }

        protected virtual void TimerCallback(Object state)
        {
            
        }

        static ManualResetEvent _startListeningEvent = new ManualResetEvent(false);

        protected virtual void PrepareReceiveData()
        {
            Console.WriteLine("Ready to receive…");
        }

        protected virtual bool ReceiveData()
        {
            Console.WriteLine("Received");
            return true;
        }

        protected virtual void FinaliseReceiveData()
        {
        }

        protected virtual void ListenStatusData()
        {
            try
            {
                while (true)
                {
                    // Blocks until Enable is called; PrepareReceiveData then runs once per enabled
                    // period.
                    _startListeningEvent.WaitOne();
                    PrepareReceiveData();

                    // WaitOne(0) at the end tests the event without blocking. After Disable, the
                    // loop ends once the current sleep finishes, and FinaliseReceiveData then
                    // runs.
                    do
                    {
                        if (ReceiveData())
                        {
                            // Each successful read pushes the one-shot watchdog back by a full
                            // interval, so TimerCallback runs only after that long without a
                            // success.
                            _waitToReportConnectionFailureTimer.Change(_failureDetectionIntevalMs, -1);
                        }

                        Thread.Sleep(_readIntervalMs);
                    } while (_startListeningEvent.WaitOne(0));

                    FinaliseReceiveData();
                }
            }
            catch (ThreadAbortException)
            {
                //Terminating Thread..
            }
        }

        public void Dispose()
        {
            _waitToReportConnectionFailureTimer.Dispose();
        }
    }

}
