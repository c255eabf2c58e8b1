using System;

namespace BRISANIA.Mediator
{
    /// <summary>Implemented by clients that will receive messages.</summary>
    /// <remarks>Any class that needs to receive messages from the <see cref="MessageMediator"/></remarks>
    public interface IHandleMessages
    {
        /// <summary>Processes a message sent through the <see cref="MessageMediator"/>.</summary>
        /// <param name="command">Message object sent from the <see cref="MessageMediator.SendMessage(CommandObject)"/> or <see cref="MessageMediator.SendSyncMessage(CommandObject)"/> method.</param>
        void ProcessMessage(CommandObject command);

        /// <summary>Invoked when client is registered to receive a type of command.</summary>
        /// <param name="messageType"><see cref="Type"/> of <see cref="CommandObject"/> to receive.</param>
        /// <returns>Success or failure for the operation.</returns>
        /// <remarks>Note that this feature is typically not needed; it simply allows a client to
        ///     do something in response to being registered as a command receiver.</remarks>
        bool OnRegistered(Type messageType);

        /// <summary>Invoked when client is unregistered to receive a type of command.</summary>
        /// <param name="messageType"><see cref="Type"/> of <see cref="CommandObject"/> no longer received.</param>
        /// <returns>Success or failure for the operation.</returns>
        /// <remarks>Note that this feature is typically not needed; it simply allows a client to
        ///     do something in response to being unregistered as a command receiver.</remarks>
        bool OnUnregistered(Type messageType);
    }
}
