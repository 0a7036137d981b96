/*
 * Checks the three message queue stages and EventQueue. AssertQueueStage first checks a stage
 * alone and around Initialize, then calls AssertDirection for each direction. AssertDirection puts
 * the stage between two recording stages and pushes ten chunks through it. It tells a queued
 * handoff from a direct one by the thread that reaches the neighbour. The EventQueue test runs two
 * queues with one shared handler, one that reports errors and one that drops them.
 */
using System;
using System.Collections.Concurrent;
using UniversalNetFrame451.IO;
using Xunit;
using static UniversalNetFrame451.Tests.Stage;

namespace UniversalNetFrame451.Tests
{
    public class QueueTests
    {
        // Before Initialize, and with no neighbours, a stage takes nothing in either direction;
        // Initialize succeeds once, and then each direction is checked.
        private static void AssertQueueStage(BaseFilter stage, Func<bool> initialize, bool sendQueued, bool receiveQueued)
        {
            Assert.False(stage.Send(Chunk("x")));
            Assert.False(stage.Receive(Chunk("x")));
            Assert.True(initialize());
            Assert.False(initialize());
            AssertDirection(stage, send: true, queued: sendQueued);
            AssertDirection(stage, send: false, queued: receiveQueued);
        }

        // Puts the stage between two others and checks one direction: a queued one reaches the
        // neighbour in order on another thread, any other before the call returns on this one.
        private static void AssertDirection(BaseFilter stage, bool send, bool queued)
        {
            // New neighbours on each call keep the chunks and thread ids recorded for the send
            // check apart from those of the receive check.
            var upper = new Stage();
            var lower = new Stage();
            Join(upper, stage);
            Join(stage, lower);
            // A send ends up at the lower stage's Sent collection, and a receive ends up at the
            // upper stage's Received collection.
            var arrived = send ? lower.Sent : upper.Received;
            var threads = send ? lower.Threads : upper.Threads;
            for (var i = 0; i < 10; i++)
            {
                Assert.True(send ? stage.Send(Chunk(i.ToString())) : stage.Receive(Chunk(i.ToString())));
                if (!queued)
                {
                    // TryTake does not wait here, so a direct stage must already have handed the
                    // chunk on when Send or Receive returned.
                    Assert.True(arrived.TryTake(out var data));
                    Assert.Equal(i.ToString(), Text(data));
                    Assert.Equal(Environment.CurrentManagedThreadId, Take(threads));
                }
            }

            // Each Take waits up to five seconds, and expecting "0" through "9" in turn checks
            // that the worker keeps the order.
            for (var i = 0; i < 10 && queued; i++)
            {
                Assert.Equal(i.ToString(), Text(Take(arrived)));
                // A thread id other than the test's own shows that the chunk was passed on by the
                // queue's worker.
                Assert.NotEqual(Environment.CurrentManagedThreadId, Take(threads));
            }
        }

        [Fact]
        public void MessageQueueQueuesBothDirections()
        {
            var queue = new MessageQueue();
            AssertQueueStage(queue, queue.Initialize, sendQueued: true, receiveQueued: true);
        }

        [Fact]
        public void MessageReceiveQueueQueuesOnlyReceive()
        {
            var queue = new MessageReceiveQueue();
            AssertQueueStage(queue, queue.Initialize, sendQueued: false, receiveQueued: true);
        }

        [Fact]
        public void MessageSendQueueQueuesOnlySend()
        {
            var queue = new MessageSendQueue();
            AssertQueueStage(queue, queue.Initialize, sendQueued: true, receiveQueued: false);
        }

        [Fact]
        public void EventQueueGoesOnAfterItsHandlerThrowsAndFinishesWhatWasQueued()
        {
            var handled = new BlockingCollection<int>();
            var errors = new BlockingCollection<Exception>();
            Action<int> handler = i =>
            {
                // Item 1 throws, so item 2 is the only one that reaches the shared handled
                // collection from each queue.
                if (i == 1)
                {
                    throw new InvalidOperationException();
                }

                handled.Add(i);
            };
            // A maxCount of -1 means no limit; errors.Add receives the exception from item 1 in
            // this queue.
            var reported = new EventQueue<int>(handler, -1, errors.Add);
            var dropped = new EventQueue<int>(handler, -1, null);

            foreach (var queue in new[] { reported, dropped })
            {
                Assert.True(queue.Enqueue(1));
                Assert.True(queue.Enqueue(2));
                // Dispose comes after both items are added, and the worker still handles items 1
                // and 2 before it ends.
                queue.Dispose();
                Assert.False(queue.Enqueue(3));
                // One 2 per pass is expected, because each queue adds exactly one.
                Assert.Equal(2, Take(handled));
            }

            // Only the reporting queue passes its exception on, so one exception is expected; the
            // empty handled collection then shows that item 3 was never handled.
            Assert.IsType<InvalidOperationException>(Take(errors));
            Assert.Empty(handled);
        }
    }
}
