/*
 * Builds this component's object graph and exposes it to the message bus. The constructor
 * registers the five host-supplied collaborators in a Ninject kernel alongside InjectModule's
 * bindings, then resolves one MessageAdapter. The three endpoint methods forward to that adapter
 * unchanged.
 */
using System;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Implementations;
using MessageBus;
using Ninject;

namespace DeviceCommunication;

public class CompositionRoot : IMessageEndPoint
{
    private readonly MessageAdapter _messageAdapter;

    public CompositionRoot(MessageBroker messageBroker, IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent, ICancellationAgent cancellationAgent,
        IReturnAddress returnAddress)
    {
        var ninjectKernel = new StandardKernel(new InjectModule());
        ninjectKernel.Bind<IMessageBus>().ToConstant(messageBroker).InSingletonScope();
        ninjectKernel.Bind<IAgent<Exception>>().ToConstant(errorHandler).InSingletonScope();
        ninjectKernel.Bind<IAgent<LogMessage>>().ToConstant(logAgent).InSingletonScope();
        ninjectKernel.Bind<ICancellationAgent>().ToConstant(cancellationAgent).InSingletonScope();
        ninjectKernel.Bind<IReturnAddress>().ToConstant(returnAddress).InSingletonScope();
        // MessageAdapter needs the error handler bound above, so it must be resolved after the
        // constant bindings; resolving it earlier would leave that dependency without a binding.
        _messageAdapter = ninjectKernel.Get<MessageAdapter>();
    }

    public Task Handle(Message command)
    {
        return _messageAdapter.Handle(command);
    }

    public bool CanHandle(Event @event)
    {
        return _messageAdapter.CanHandle(@event);
    }

    public Task UnhandledError(Exception exception)
    {
        return _messageAdapter.UnhandledError(exception);
    }
}
