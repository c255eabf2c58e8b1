using System;
using System.Threading;

namespace BRISANIA.Mediator
{
    /// <summary>A command that carries a greeting.</summary>
    public class GreetingCommand : CommandObject
    {
        #region Constructors

        /// <summary>Prepares a new instance of the <see cref="GreetingCommand"/> class.</summary>
        /// <param name="text">Greeting to carry.</param>
        public GreetingCommand(string text)
        {
            Text = text;
        }

        #endregion

        #region Properties

        /// <summary>Greeting carried by the command.</summary>
        public string Text { get; private set; }

        #endregion
    }

    /// <summary>Message handler that prints what it receives.</summary>
    public class GreetingPrinter : IHandleMessages
    {
        #region Properties and Fields

        /// <summary>Set each time a greeting has been printed.</summary>
        public readonly AutoResetEvent Printed = new AutoResetEvent(false);

        #endregion

        #region Methods

        /// <summary>Prints the greeting and the thread it arrived on.</summary>
        public void ProcessMessage(CommandObject command)
        {
            // The cast holds because Main registers this printer only for GreetingCommand. The
            // thread id shows whether the greeting arrived in step or in the background.
            Console.WriteLine("received \"{0}\" on thread {1}", ((GreetingCommand)command).Text, Thread.CurrentThread.ManagedThreadId);
            // This releases the matching WaitOne in Main.
            Printed.Set();
        }

        /// <summary>Prints the type of command registered for.</summary>
        public bool OnRegistered(Type messageType)
        {
            Console.WriteLine("registered for {0}", messageType.Name);
            return true;
        }

        /// <summary>Prints the type of command unregistered from.</summary>
        public bool OnUnregistered(Type messageType)
        {
            Console.WriteLine("unregistered from {0}", messageType.Name);
            return true;
        }

        #endregion
    }

    /// <summary>Registers a handler, sends it greetings, then unregisters it.</summary>
    public static class Program
    {
        #region Methods

        /// <summary>Runs the example.</summary>
        public static void Main()
        {
            GreetingPrinter printer = new GreetingPrinter();
            // Delivery matches the exact command type, so a command derived from GreetingCommand
            // would not reach the printer.
            MessageMediator.Instance.Register(printer, typeof(GreetingCommand));

            MessageMediator.Instance.SendSyncMessage(new GreetingCommand("hello, in step"));
            // The in-step send has already set the event, so this returns at once. Because the
            // event is an AutoResetEvent, the wait also clears it, and the next wait cannot be
            // satisfied by this greeting.
            printer.Printed.WaitOne(5000);
            MessageMediator.Instance.SendMessage(new GreetingCommand("hello, in the background"));
            // Without this wait, Main could return before the background greeting prints. A
            // timeout is ignored and the run simply goes on.
            printer.Printed.WaitOne(5000);

            MessageMediator.Instance.Unregister(printer, typeof(GreetingCommand));
            // The printer is no longer registered for this type, so nothing prints this greeting.
            MessageMediator.Instance.SendSyncMessage(new GreetingCommand("nobody hears this"));
        }

        #endregion
    }
}
