using System;
using System.Threading;

namespace Valvavan.SDK
{
    /// <summary>
    /// A background task the UI follows: it raises StateChanged on every change, and Compleated
    /// (before the last StateChanged) when it is done, successfully or not.
    /// </summary>
    public class LongOperation
    {
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        double progress;

        public int Id { get; }
        public bool IsRunning { get; private set; }
        public bool IsCanceled { get; private set; }
        public bool IsIndeterminate { get; private set; }
        public int Step { get; private set; }
        public double TotalProgress { get; set; }
        public ValvavanErrorCode ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary> Called on each Progress change to work out TotalProgress. </summary>
        public Action TotalProgressCalculator { get; set; }

        public CancellationToken CancellationToken
        {
            get { return cancellation.Token; }
        }

        public double Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                TotalProgressCalculator?.Invoke();
                OnStateChanged();
            }
        }

        public event EventHandler StateChanged;
        public event EventHandler Compleated;

        public LongOperation(int id)
        {
            Id = id;
        }

        public void Start()
        {
            IsRunning = true;
            OnStateChanged();
        }

        public void SetStep(int step, bool isIndeterminate)
        {
            Step = step;
            IsIndeterminate = isIndeterminate;
            OnStateChanged();
        }

        /// <summary> The last StateChanged is raised even when a Compleated handler throws. </summary>
        public void Done()
        {
            IsRunning = false;
            try
            {
                Compleated?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                OnStateChanged();
            }
        }

        /// <summary> Asks the work to stop, and waits up to timeout ms for it to end. </summary>
        public void Cancel(int timeout)
        {
            IsCanceled = true;
            cancellation.Cancel();

            SpinWait.SpinUntil(() => !IsRunning, Math.Max(timeout, 0));
        }

        void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
