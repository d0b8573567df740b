// Stand-in for the AgentModel library: agents with a mailbox that runs one message at a time, in
// arrival order.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AgentModel.Contract;

namespace AgentModel.Implementations
{
    public abstract class BaseAgent : IAgent
    {
        private readonly Channel<(object Message, TaskCompletionSource<object?>? Reply)> _mailbox =
            Channel.CreateUnbounded<(object, TaskCompletionSource<object?>?)>();
        private readonly Dictionary<Type, Func<object, Task>> _handlers = new();
        private readonly Dictionary<Type, Func<object, object?>> _askHandlers = new();
        private readonly IAgent<Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly string _name;

        protected BaseAgent(IAgent<Exception> errorHandler, string? name, IAgent<LogMessage> logAgent)
        {
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _name = name ?? GetType().Name;
            _ = Task.Run(Run);
        }

        protected BaseAgent(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent)
            : this(errorHandler, null, logAgent)
        {
        }

        protected IAgent Self => this;

        public Task Send(object message) => Enqueue(message, null);

        protected Task Enqueue(object message, TaskCompletionSource<object?>? reply) =>
            _mailbox.Writer.WriteAsync((message, reply)).AsTask();

        protected void RegisterHandler<T>(Action<T> handler) => _handlers[typeof(T)] = message =>
        {
            handler((T)message);
            return Task.CompletedTask;
        };

        protected void RegisterHandler<T>(Func<T, Task> handler) => _handlers[typeof(T)] = message => handler((T)message);

        protected void RegisterAskHandler<T, TReply>(Func<T, TReply> handler) =>
            _askHandlers[typeof(T)] = message => handler((T)message);

        private async Task Run()
        {
            await foreach (var (message, reply) in _mailbox.Reader.ReadAllAsync())
            {
                try
                {
                    if (reply is not null)
                        reply.SetResult(_askHandlers[message.GetType()](message));
                    else if (_handlers.TryGetValue(message.GetType(), out var handler))
                        await handler(message);
                }
                catch (Exception exception)
                {
                    reply?.TrySetException(exception);
                    await _logAgent.Send(new LogMessage($"{_name} failed on {message.GetType().Name}: {exception.Message}"));
                    await _errorHandler.Send(exception);
                }
            }
        }
    }

    public abstract class BaseReplyAgent : BaseAgent, IReplyAgent
    {
        protected BaseReplyAgent(IAgent<Exception> errorHandler, string? name, IAgent<LogMessage> logAgent)
            : base(errorHandler, name, logAgent)
        {
        }

        public async Task<T> Ask<T>(object message)
        {
            var reply = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            await Enqueue(message, reply);
            return (T)(await reply.Task)!;
        }
    }

    /// <summary>Hands out a new cancellation source each time.</summary>
    public sealed class CancellationAgent : ICancellationAgent
    {
        public CancellationTokenSource CreateCancellationSource() => new();
    }
}

namespace AgentModel
{
    public static class TaskEx
    {
        /// <summary>Runs the body with the resource and disposes it once the body's task ends.</summary>
        public static async Task Using<T>(this T resource, Func<T, Task> body) where T : IDisposable
        {
            using (resource) await body(resource);
        }
    }
}
