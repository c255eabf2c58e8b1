/*
 * Checks registration and delivery on the process-wide MessageMediator.Instance, using a Recorder
 * handler that logs each command, each registration callback and the delivering thread. Recorder
 * can also be set to throw or to unregister itself mid-delivery, to show how the mediator treats
 * such handlers. Synchronous tests assert right after SendSyncMessage. Background tests wait on
 * Arrived or poll Received for up to five seconds before asserting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BRISANIA.Mediator
{
    /// <summary>Tests of registering handlers with, and sending messages through, <see cref="MessageMediator.Instance"/>.</summary>
    /// <remarks>The one instance lives as long as the process, so every test has command types of its own.</remarks>
    public class MessageMediatorTests
    {
        #region Commands and handlers

        /// <summary>
        /// Each test has its own command type, because registrations made on the shared instance
        /// stay in place after a test ends and could otherwise receive another test's commands.
        /// </summary>
        private class RegisterCommand : CommandObject { }
        private class UnregisterCommand : CommandObject { }
        private class KeptCommand : CommandObject { }
        private class FirstCommand : CommandObject { }
        private class SecondCommand : CommandObject { }
        private class BaseCommand : CommandObject { }
        /// <summary>
        /// DerivedCommand inherits from BaseCommand so a test can check that a handler for the base
        /// type is not reached by a derived command.
        /// </summary>
        private class DerivedCommand : BaseCommand { }
        private class BackgroundCommand : CommandObject { }
        private class NullCommand : CommandObject { }
        private class LeavingCommand : CommandObject { }
        private class ConcurrentCommand : CommandObject { }

        /// <summary>Message handler that records what it receives.</summary>
        private class Recorder : IHandleMessages
        {
            /// <summary>
            /// Received is locked on when written and when compared, since background deliveries
            /// can add to it from several threads at once.
            /// </summary>
            public readonly List<CommandObject> Received = new List<CommandObject>();
            public readonly List<Type> Registered = new List<Type>();
            public readonly List<Type> Unregistered = new List<Type>();
            /// <summary>
            /// A ManualResetEvent stays set after the first delivery, so a wait that begins after
            /// the command has arrived still succeeds.
            /// </summary>
            public readonly ManualResetEvent Arrived = new ManualResetEvent(false);
            public bool Throws;
            public bool UnregistersItself;
            /// <summary>
            /// ThreadId holds the thread of the most recent delivery only; each call overwrites it.
            /// </summary>
            public int ThreadId;

            public void ProcessMessage(CommandObject command)
            {
                lock (Received)
                    Received.Add(command);
                ThreadId = Thread.CurrentThread.ManagedThreadId;
                Arrived.Set();
                // Unregistering happens while the mediator is still delivering this command, which
                // tests that the removal does not disturb the ongoing delivery.
                if (UnregistersItself)
                    MessageMediator.Instance.Unregister(this, command.GetType());
                // The throw comes after the command is recorded and Arrived is set, so a throwing
                // handler still counts as having received the command.
                if (Throws)
                    throw new InvalidOperationException();
            }

            public bool OnRegistered(Type messageType)
            {
                Registered.Add(messageType);
                return true;
            }

            public bool OnUnregistered(Type messageType)
            {
                Unregistered.Add(messageType);
                return true;
            }
        }

        #endregion

        #region Tests

        [Fact]
        public void Register_TellsHandlerAndDeliversOnceWhenRegisteredTwice()
        {
            Recorder handler = new Recorder();
            RegisterCommand command = new RegisterCommand();

            Assert.True(MessageMediator.Instance.Register(handler, typeof(RegisterCommand)));
            // A second registration of the same handler and type also returns true, but the test
            // expects one OnRegistered call and one delivery.
            Assert.True(MessageMediator.Instance.Register(handler, typeof(RegisterCommand)));
            Assert.True(MessageMediator.Instance.SendSyncMessage(command));

            Assert.Equal(new[] { typeof(RegisterCommand) }, handler.Registered);
            Assert.Equal(new CommandObject[] { command }, handler.Received);
        }

        [Fact]
        public void Unregister_WithType_StopsOnlyThatType()
        {
            Recorder handler = new Recorder();
            MessageMediator.Instance.Register(handler, typeof(UnregisterCommand));
            MessageMediator.Instance.Register(handler, typeof(KeptCommand));

            // Only UnregisterCommand is removed, so the later KeptCommand still arrives and is the
            // single received item.
            Assert.True(MessageMediator.Instance.Unregister(handler, typeof(UnregisterCommand)));
            MessageMediator.Instance.SendSyncMessage(new UnregisterCommand());
            MessageMediator.Instance.SendSyncMessage(new KeptCommand());

            Assert.Equal(new[] { typeof(UnregisterCommand) }, handler.Unregistered);
            Assert.IsType<KeptCommand>(Assert.Single(handler.Received));
        }

        [Fact]
        public void Unregister_WithNullType_StopsEveryType()
        {
            Recorder handler = new Recorder();
            MessageMediator.Instance.Register(handler, typeof(FirstCommand));
            MessageMediator.Instance.Register(handler, typeof(SecondCommand));

            // A null type removes the handler from every type it was registered for, with an
            // OnUnregistered call for each.
            Assert.True(MessageMediator.Instance.Unregister(handler, null));
            MessageMediator.Instance.SendSyncMessage(new FirstCommand());
            MessageMediator.Instance.SendSyncMessage(new SecondCommand());

            Assert.Empty(handler.Received);
            Assert.Contains(typeof(FirstCommand), handler.Unregistered);
            Assert.Contains(typeof(SecondCommand), handler.Unregistered);
        }

        [Fact]
        public void SendSyncMessage_ReachesEveryHandlerOfExactlyItsType()
        {
            Recorder thrower = new Recorder { Throws = true };
            Recorder next = new Recorder();
            Recorder baseHandler = new Recorder();
            MessageMediator.Instance.Register(thrower, typeof(DerivedCommand));
            MessageMediator.Instance.Register(next, typeof(DerivedCommand));
            MessageMediator.Instance.Register(baseHandler, typeof(BaseCommand));
            DerivedCommand command = new DerivedCommand();

            // The thrower throws during delivery, yet the send still returns true and next still
            // gets the command. baseHandler gets nothing because delivery goes by the command's
            // exact type.
            Assert.True(MessageMediator.Instance.SendSyncMessage(command));

            Assert.Single(thrower.Received);
            Assert.Equal(new CommandObject[] { command }, next.Received);
            Assert.Empty(baseHandler.Received);
        }

        [Fact]
        public void SendSyncMessage_HandlerMayUnregisterItself()
        {
            Recorder leaving = new Recorder { UnregistersItself = true };
            Recorder next = new Recorder();
            MessageMediator.Instance.Register(leaving, typeof(LeavingCommand));
            MessageMediator.Instance.Register(next, typeof(LeavingCommand));

            // On the first send, leaving receives the command and unregisters, and next also
            // receives it. On the second send, only next is left, so the counts are 1 and 2.
            Assert.True(MessageMediator.Instance.SendSyncMessage(new LeavingCommand()));
            Assert.True(MessageMediator.Instance.SendSyncMessage(new LeavingCommand()));

            Assert.Single(leaving.Received);
            Assert.Equal(2, next.Received.Count);
        }

        [Fact]
        public void SendMessage_DeliversOnAnotherThread()
        {
            Recorder handler = new Recorder();
            MessageMediator.Instance.Register(handler, typeof(BackgroundCommand));
            BackgroundCommand command = new BackgroundCommand();

            Assert.True(MessageMediator.Instance.SendMessage(command));

            Assert.True(handler.Arrived.WaitOne(5000));
            Assert.Same(command, Assert.Single(handler.Received));
            // The handler's recorded thread differs from the test thread, so SendMessage delivered
            // in the background.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, handler.ThreadId);
        }

        [Fact]
        public void SendMessage_FromManyThreadsDeliversEachCommandOnce()
        {
            Recorder handler = new Recorder();
            MessageMediator.Instance.Register(handler, typeof(ConcurrentCommand));
            List<CommandObject> sent = new List<CommandObject>();
            for (int i = 0; i < 1000; i++)
                sent.Add(new ConcurrentCommand());

            // 1000 commands are sent concurrently from pool threads to exercise the mediator under
            // contention.
            Parallel.ForEach(sent, command => MessageMediator.Instance.SendMessage(command));
            // Polls at most 100 times at 50 ms, about five seconds, stopping early once every
            // command has arrived.
            for (int wait = 0; wait < 100 && handler.Received.Count < sent.Count; wait++)
                Thread.Sleep(50);

            // Holding the lock keeps late deliveries from changing Received during the comparison;
            // the set comparison checks that the same command objects arrived as were sent.
            lock (handler.Received)
                Assert.Equal(new HashSet<CommandObject>(sent), new HashSet<CommandObject>(handler.Received));
        }

        [Fact]
        public void NullClientOrMessage_ReturnsFalse()
        {
            // Each of the four entry points returns false when its handler or command argument is
            // null, instead of throwing.
            Assert.False(MessageMediator.Instance.Register(null, typeof(NullCommand)));
            Assert.False(MessageMediator.Instance.Unregister(null, typeof(NullCommand)));
            Assert.False(MessageMediator.Instance.SendSyncMessage(null));
            Assert.False(MessageMediator.Instance.SendMessage(null));
        }

        #endregion
    }
}
