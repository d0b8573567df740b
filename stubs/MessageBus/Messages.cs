// Stand-in for the host's MessageBus library, which is not to be had here: messages, endpoints, the
// broker and return addresses, written from the module's call sites.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MessageBus.MessageHeaders;

namespace MessageBus
{
    public abstract record Message;

    public abstract record Event : Message;

    public abstract record Command<THeader>(THeader Header) : Message;

    public interface IMessageBus
    {
        Task Send(Message message);
    }

    public interface IMessageEndPoint
    {
        Task Handle(Message command);
        bool CanHandle(Event @event);
        Task UnhandledError(Exception exception);
    }

    /// <summary>Hands each message sent to every endpoint registered, an event only where it is handled.</summary>
    public sealed class MessageBroker : IMessageBus
    {
        private readonly List<IMessageEndPoint> _endPoints = new();

        public void Register(IMessageEndPoint endPoint)
        {
            lock (_endPoints) _endPoints.Add(endPoint);
        }

        public async Task Send(Message message)
        {
            IMessageEndPoint[] endPoints;
            lock (_endPoints) endPoints = _endPoints.ToArray();
            foreach (var endPoint in endPoints)
            {
                try
                {
                    if (message is not Event @event || endPoint.CanHandle(@event)) await endPoint.Handle(message);
                }
                catch (Exception exception)
                {
                    await endPoint.UnhandledError(exception);
                }
            }
        }
    }

    /// <summary>Runs the handler registered for a message's type.</summary>
    public abstract class MessageEndPoint : IMessageEndPoint
    {
        private readonly Dictionary<Type, Func<Message, Task>> _handlers = new();

        protected void RegisterCommandHandler<T>(Func<T, Task> handler) where T : Message =>
            _handlers[typeof(T)] = message => handler((T)message);

        protected void RegisterEventHandler<T>(Func<T, Task> handler) where T : Event =>
            _handlers[typeof(T)] = message => handler((T)message);

        public Task Handle(Message command) =>
            _handlers.TryGetValue(command.GetType(), out var handler) ? handler(command) : Task.CompletedTask;

        public bool CanHandle(Event @event) => _handlers.ContainsKey(@event.GetType());

        public virtual Task UnhandledError(Exception exception) => Task.CompletedTask;
    }

    public interface IReturnAddress
    {
        SingleMessageChannel<T> CreateSingleMessageChannel<T>(Func<T, Task> onMessage);
        ReturnAddressHeader<T> CreateHeader<T>(SingleMessageChannel<T> channel);
    }

    public sealed class ReturnAddress : IReturnAddress
    {
        public SingleMessageChannel<T> CreateSingleMessageChannel<T>(Func<T, Task> onMessage) => new(onMessage);

        public ReturnAddressHeader<T> CreateHeader<T>(SingleMessageChannel<T> channel) => new(channel);
    }

    /// <summary>Hands the first result sent to onMessage; later ones are dropped.</summary>
    public sealed class SingleMessageChannel<T>
    {
        private readonly Func<T, Task> _onMessage;
        private int _sent;

        internal SingleMessageChannel(Func<T, Task> onMessage)
        {
            _onMessage = onMessage;
        }

        public ValueTask Send(T result) =>
            Interlocked.Exchange(ref _sent, 1) == 0 ? new ValueTask(_onMessage(result)) : ValueTask.CompletedTask;
    }
}

namespace MessageBus.MessageHeaders
{
    public sealed record ReturnAddressHeader<T>(SingleMessageChannel<T> ResultChannel);
}
