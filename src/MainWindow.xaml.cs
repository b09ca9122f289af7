/*
 * Builds two Rx pipelines in the constructor. Key presses are logged with the current thread's
 * name before and after a hop to a named background thread, and the final observer is attached
 * through ObserveWeakly. Five jobs run DoTaskWork on the thread pool, and their results return to
 * the dispatcher to advance the progress bar and append each frequency to the text box. One
 * CancellationTokenSource is shared by every job and the button handler, so one click cuts short
 * all pending waits.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WpfColdObservables
{
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by all concurrent jobs, and also the object they lock on before drawing a number.
        /// </summary>
        private Random RandomFunction = new Random();
        /// <summary>
        /// Passed to Task.Run and waited on in DoTaskWork; it is never replaced, so once cancelled
        /// it stays cancelled for this window.
        /// </summary>
        private CancellationTokenSource ctr = new CancellationTokenSource();
        /// <summary>
        /// Holds the key pipeline's subscription; disposing it tears down the whole chain.
        /// </summary>
        private IDisposable keySubscription;

        public MainWindow()
        {
            this.InitializeComponent();
            // Naming this thread lets the console lines tell the UI thread apart from Thread1 and
            // Thread2.
            Thread.CurrentThread.Name = "Main";
            // Each scheduler creates background threads with a fixed name, so they do not keep the
            // process alive once the window closes.
            IScheduler Thread1 = new NewThreadScheduler(x => new Thread(x)
                                                                 {
                                                                     Name = "Thread1",
                                                                     IsBackground = true
                                                                 });
            IScheduler Thread2 = new NewThreadScheduler(x => new Thread(x)
                                                                 {
                                                                     Name = "Thread2",
                                                                     IsBackground = true
                                                                 });

            var key_observable =
                Observable.FromEventPattern<KeyEventArgs>(this, "PreviewKeyDown");
            keySubscription = key_observable.Select(x =>
                {
                    // Runs on the thread that raises PreviewKeyDown, before the ObserveOn hop.
                    Console.WriteLine("Current thread check: " + Thread.CurrentThread.Name);
                    return x;
                })
            .SubscribeOn(Thread1)
            .ObserveOn(Thread2)
            .Select(x =>
                {
                    // Runs after ObserveOn, so the name printed here comes from the Thread2
                    // scheduler.
                    Console.WriteLine("Current thread check: " + Thread.CurrentThread.Name);
                    return x;
                })            
            .ObserveWeakly()
            .Subscribe(
                x => Console.WriteLine("Observing '" + x + "' on " + Thread.CurrentThread.Name),
                ex => Console.WriteLine(ex.Message),
                () => Console.WriteLine("Completed on " + Thread.CurrentThread.Name));
            

            this.pgbProgress.Maximum = 5;
            // Range emits 0 to 4, each index starts one Task, and SelectMany passes results on in
            // completion order rather than index order; five results fill Maximum 5.
            Observable.Range(0, 5)
                .SubscribeOn(Scheduler.Default)
                .SelectMany(x => Task<FreqValues>.Run(() => this.DoTaskWork(x), ctr.Token))
                .ObserveOnDispatcher()
                .Subscribe(
                    args =>
                    {
                        // Runs on the UI thread because of ObserveOnDispatcher, which is what
                        // allows the controls to be updated here.
                        pgbProgress.Value++;
                        txtMain.Text += System.Environment.NewLine + args.Frequency.ToString();
                    },
                    ex => txtMain.Text += System.Environment.NewLine + ex.Message);
        }

        /// <summary>
        /// Called on a pool thread; Frequency records the job index, 0 to 4.
        /// </summary>
        public FreqValues DoTaskWork(double value)
        {
            FreqValues result = new FreqValues();
            result.Frequency = value;

            // Waits between 1000 and 2999 ms, for example 1500 gives Value 1500; Cancel ends the
            // wait and the job. Random is not thread-safe, so the jobs take turns with it.
            double toWait;
            lock (RandomFunction)
                toWait = RandomFunction.Next(1000, 3000);
            ctr.Token.WaitHandle.WaitOne((int)toWait);
            ctr.Token.ThrowIfCancellationRequested();
            result.Value = toWait;
            
            return result;
        }

        private void btnClick_Click(object sender, RoutedEventArgs e)
        {
            // Signals every job at once; a cancelled job faults the pipeline, whose error handler
            // appends the message, and no later results arrive.
            ctr.Cancel();
        }
    }
}
