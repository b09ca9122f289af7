/*
 * Wraps a source so its downstream observer is held only by a weak reference. ObserveWeakly
 * creates a WeakSubscription for each subscriber, and that object subscribes itself to the source
 * and forwards each notification to the observer while it is still alive. The first notification
 * that finds the observer collected disposes the source subscription. Unsubscribing downstream
 * disposes it the same way.
 */
using System;
using System.Reactive.Linq;

namespace WpfColdObservables
{
    using System.Windows.Threading;

    public static class RxExtensions
    {
        /// <summary>
        /// Subscribes observers in a 'weak' way, so that they are GC friendly. Collection
        /// is directly subscribed to by an observer. Disposing of the token kills GC leaks.
        /// 
        /// See here: https://msdn.microsoft.com/en-us/magazine/jj891056.aspx
        /// for details.
        /// </summary>
        public static IObservable<TItem> ObserveWeakly<TItem>(this IObservable<TItem> collection)
        {
            return Observable.Create<TItem>(obs =>
            {
                var weak = new WeakSubscription<TItem>(collection, obs);
                // Unsubscribing from the returned observable disposes the weak wrapper and so the
                // source subscription.
                return () => { weak.Dispose(); };
            });
        }

        /// <summary>
        /// Sits between source and observer: the source references this object, and this object
        /// references the observer only weakly.
        /// </summary>
        public class WeakSubscription<T> : IDisposable, IObserver<T>
        {
            /// <summary>
            /// The only link to the observer, so it does not stop the observer being garbage
            /// collected.
            /// </summary>
            readonly WeakReference reference;
            readonly IDisposable subscription;
            /// <summary>
            /// Makes Dispose run its body once; later calls do nothing.
            /// </summary>
            bool disposed;

            public WeakSubscription(IObservable<T> observable, IObserver<T> observer)
            {
                reference = new WeakReference(observer);
                subscription = observable.Subscribe(this);
            }

            void IObserver<T>.OnCompleted()
            {
                // Reading Target into a local keeps the observer alive for this call; null means
                // it was collected, and the notification is dropped.
                var observer = (IObserver<T>)reference.Target;
                if (observer != null)
                    observer.OnCompleted();
                else
                    Dispose();
            }

            void IObserver<T>.OnError(Exception error)
            {
                var observer = (IObserver<T>)reference.Target;
                if (observer != null)
                    observer.OnError(error);
                else
                    Dispose();
            }

            void IObserver<T>.OnNext(T value)
            {
                var observer = (IObserver<T>)reference.Target;
                if (observer != null)
                    observer.OnNext(value);
                else
                    Dispose();
            }

            /// <summary>
            /// Called from the returned action and from any notification that finds the observer
            /// gone.
            /// </summary>
            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                    subscription.Dispose();
                }
            }
        }
    }
}
