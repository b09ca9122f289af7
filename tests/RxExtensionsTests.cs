/*
 * Tests the behaviour expected of ObserveWeakly: items, completion and errors reach the
 * subscriber, disposing detaches from the source, and an observer nothing else references can be
 * collected, after which the source keeps it only until the next item.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Xunit;

namespace WpfColdObservables.Tests
{
    public class RxExtensionsTests
    {
        [Fact]
        public void ObserveWeakly_PassesItemsCompletionAndErrors_AndDisposeEndsSourceSubscription()
        {
            var source = new Subject<int>();
            var seen = new List<string>();
            using (source.ObserveWeakly().Subscribe(
                x => seen.Add("next " + x), ex => seen.Add("error " + ex.Message), () => seen.Add("completed")))
            {
                source.OnNext(1);
                source.OnNext(2);
                source.OnCompleted();
            }
            Assert.Equal(new[] { "next 1", "next 2", "completed" }, seen);

            var failing = new Subject<int>();
            var subscription = failing.ObserveWeakly().Subscribe(x => { }, ex => seen.Add("error " + ex.Message));
            failing.OnError(new InvalidOperationException("boom"));
            // seen already holds three entries from the first block, so the error lands at index
            // 3.
            Assert.Equal("error boom", seen[3]);

            var open = new Subject<int>();
            subscription = open.ObserveWeakly().Subscribe(x => seen.Add("next " + x));
            Assert.True(open.HasObservers);
            subscription.Dispose();
            Assert.False(open.HasObservers);
        }

        [Fact]
        public void ObserveWeakly_ObserverThatNothingHoldsIsCollected_AndNextItemDropsSourceSubscription()
        {
            var source = new Subject<int>();
            var seen = new List<int>();
            SubscribeAndDrop(source, seen);

            // The dropped observer can now be reclaimed, yet the source still reports an observer
            // because nothing has reached it since.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(source.HasObservers);

            source.OnNext(1);
            Assert.Empty(seen);
            Assert.False(source.HasObservers);
        }

        /// <summary>
        /// NoInlining keeps the subscription in its own frame, so no reference from the test method
        /// keeps the observer alive during GC.Collect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeAndDrop(Subject<int> source, List<int> seen)
        {
            source.ObserveWeakly().Subscribe(x => seen.Add(x));
        }
    }
}
