using System;
using System.Collections.Generic;

namespace BRISANIA.Mediator
{
    /// <summary>Engine that handles registering and sending messages.</summary>
    public class MessageMediator
    {
        /// <summary>Callback to launch the method by which a message handler receives the message.</summary>
        /// <param name="command">Message to be sent to each registered handler.</param>
        private delegate void ProcessMessageDelegate(CommandObject command);

        #region Singleton access
       
        private static MessageMediator _instance;
        
        /// <summary>Access the single instance of MessageMediator that is allowed.</summary>
        /// <remarks><para>MessageMediator uses the singleton design pattern to allow one universal instance.</para>
        ///     <para>The one instance knows every registered message handler, which can receive any command 
        ///         sent to the MessageMediator in the program.</para></remarks>
        public static MessageMediator Instance
        {
            get
            {
                // Every access takes the lock, so two threads asking at the same time never build
                // two instances.
                lock (_locker)
                {
                    if (_instance == null)
                    {
                        _instance = new MessageMediator();
                    }
                }
                return _instance;
            }
        }

        /// <summary>Prepares a new single instance of the <see cref="MessageMediator"/> class.</summary>
        private MessageMediator()
        {
            // One shared worker serves all asynchronous sends. Its task only queues deliveries and
            // always returns true, so the empty completion action has nothing to act on.
            _worker = new BackgroundTaskManager<CommandObject, bool>(
                command => {
                    lock (_handlers)
                    {
                        // Matching is by exact type, so a command derived from a registered type
                        // does not reach that type's handlers. An unregistered type gets an empty
                        // list added here.
                        foreach (IHandleMessages client in LocateCommandList(command.GetType()))
                        {
                            ProcessMessageDelegate del = client.ProcessMessage;
                            try
                            {
                                // BeginInvoke only queues the call on the thread pool. The
                                // _handlers lock is released before handlers actually run, and
                                // each handler runs independently of the others.
                                del.BeginInvoke(command, null, null);
                            }
                            catch
                            {
                                /* error delivering to this client */
                            }
                        }
                    }
                    return true;
                },
                result => { });
        }
        // must define a synchronizing object
        private static object _locker = new object();
        #endregion

        #region Properties and Fields

        /// <summary>Mapping of command types to lists of message handlers.</summary>
        private Dictionary<Type, List<IHandleMessages>> _handlers = new Dictionary<Type, List<IHandleMessages>>();

        #endregion

        #region Methods

        /// <summary>Registers an intent to receive a message.</summary>
        /// <param name="client">Object whose <see cref="IHandleMessages.ProcessMessage"/> method will be called when a message is sent.</param>
        /// <param name="messageType">Type of message to receive.</param>
        /// <returns>Success value; true indicates the registration succeeded, false means it failed.</returns>
        /// <remarks><para>For a message to be sent to a message handler's ProcessMessage method, the message must:</para>
        ///     <list type="bullet">
        ///         <item><description>Be a derived instance of <see cref="CommandObject"/></description></item>
        ///         <item><description>Be exactly of the <see cref="Type"/> passed to this method.</description></item>
        ///     </list>
        ///     <para>To remove an existing registration, call the <see cref="Unregister(IHandleMessages, Type)"/> method.</para></remarks>
        public bool Register(IHandleMessages client, Type messageType)
        {
            // ignore null requests
            if (client == null)
                return false;
            // synchronize access to _handlers
            lock (_handlers)
            {
                // get type list
                List<IHandleMessages> list = LocateCommandList(messageType);
                // make sure the client isn't already in the list
                if (!list.Contains(client))
                {
                    // OnRegistered runs only on the first registration. A repeat call leaves the
                    // list unchanged and still returns true. The hook's return value and
                    // exceptions are both ignored.
                    list.Add(client);
                    try
                    {
                        // allow client to do something with the registration
                        client.OnRegistered(messageType);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
            return true;
        }

        /// <summary>Removes an existing async-message handler registration.</summary>
        /// <param name="client">Message handler instance to be unregistered.</param>
        /// <param name="messageType"><see cref="Type"/> of message that this client will no longer receive.</param>
        /// <returns>True if the unregistration succeeded, false if it failed.</returns>
        /// <remarks>If messageType is null, this client's registration for all command types is removed.</remarks>
        public bool Unregister(IHandleMessages client, Type messageType)
        {
            // ignore null clients
            if (client == null)
                return false;
            // synchronize access to _handlers
            lock (_handlers)
            {
                // is the message type given?
                if (messageType != null)
                {
                    // remove client from particular type
                    RemoveClientFromType(messageType, client);
                }
                else
                {
                    // remove client from all types
                    foreach (KeyValuePair<Type, List<IHandleMessages>> kvp in _handlers)
                    {
                        // The key already exists, so LocateCommandList adds nothing and the
                        // dictionary is not modified while it is being enumerated.
                        RemoveClientFromType(kvp.Key, client);
                    }
                }
            }
            return true;
        }

        /// <summary>Transmits a message to all interested message handlers in the synchronous thread.</summary>
        /// <param name="command"><see cref="CommandObject"/> that is an instance of a type that is registered to a message handler.</param>
        public bool SendSyncMessage(CommandObject command)
        {
            if (command == null) return false;
            // copy the handler list under the lock, so a handler may register or unregister while it is called
            IHandleMessages[] clients;
            lock (_handlers)
            {
                clients = LocateCommandList(command.GetType()).ToArray();
            }
            foreach (IHandleMessages client in clients)
            {
                try
                {
                    // A handler's exception is swallowed so the remaining handlers still receive
                    // the command. The method returns true whatever the handlers do.
                    client.ProcessMessage(command);
                }
                catch
                {
                }
            }

            return true;
        }

        /// <summary>Transmits a message to all interested message handlers.</summary>
        /// <param name="command"><see cref="CommandObject"/> that is an instance of a type that is registered to a message handler.</param>
        public bool SendMessage(CommandObject command)
        {
            if (command == null) return false;
            // one sender at a time sets the shared worker's argument and starts it
            lock (_worker)
            {
                // RunBackgroundTask reads WorkerArgument before it returns. Holding the lock keeps
                // another sender from replacing the argument before this run has picked it up.
                _worker.WorkerArgument = command;
                _worker.RunBackgroundTask();
            }
            return true;
        }
        
        BackgroundTaskManager<CommandObject, bool> _worker;
        /// <summary>Retrieves a list of registered message handlers for the given command type.</summary>
        /// <param name="commandType">Type of <see cref="CommandObject"/> that is registered with a message handler.</param>
        private List<IHandleMessages> LocateCommandList(Type commandType)
        {
            List<IHandleMessages> list = null;
            // This may add to the dictionary, so callers must hold the _handlers lock. A null
            // commandType throws from TryGetValue.
            _handlers.TryGetValue(commandType, out list);
            if (list == null)
            {
                list = new List<IHandleMessages>();
                _handlers.Add(commandType, list);
            }

            return list;
        }

        /// <summary>Helper that removes a message handler from the list for a given message type.</summary>
        /// <param name="commandType">Type of <see cref="CommandObject"/> from which to remove the message handler.</param>
        /// <param name="client">Message handler instance to be removed.</param>
        private void RemoveClientFromType(Type commandType, IHandleMessages client)
        {
            List<IHandleMessages> list = LocateCommandList(commandType);
            list.Remove(client);
            try
            {
                // This is called even when the client was not in the list. When Unregister gets a
                // null messageType, it runs once for every known type.
                client.OnUnregistered(commandType);
            }
            catch (Exception)
            {
                // ignored 
            }
        }

        #endregion
    }
}
