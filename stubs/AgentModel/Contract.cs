// Stand-in for the AgentModel library, which is not to be had here: the agent contracts that the
// module and its host use.
using System.Threading;
using System.Threading.Tasks;

namespace AgentModel.Contract;

/// <summary>Takes any message; Send returns once the message is queued.</summary>
public interface IAgent
{
    Task Send(object message);
}

public interface IAgent<in T>
{
    Task Send(T message);
}

/// <summary>Answers a message with a reply.</summary>
public interface IReplyAgent
{
    Task<T> Ask<T>(object message);
}

/// <summary>Hands out the cancellation sources that the module's operations run under.</summary>
public interface ICancellationAgent
{
    CancellationTokenSource CreateCancellationSource();
}

public sealed record LogMessage(string Text);
