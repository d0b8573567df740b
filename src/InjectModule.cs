/*
 * Registers the component's services as singletons and tags the two agent implementations with
 * InjectingAgentType metadata, so InjectAgent constraints can tell them apart.
 */
using AgentModel.Contract;
using Ninject.Modules;
using PlcCommunicationLibrary.Public;

namespace DeviceCommunication;

internal class InjectModule : NinjectModule
{
    public override void Load()
    {
        // The metadata key must be the same full type name that InjectAgentAttribute.Matches looks
        // up, or no tagged binding would match.
        var typeName = typeof(InjectAgentAttribute).FullName!;

        Bind<IPollDeviceService>().To<PollDeviceService>().InSingletonScope();
        Bind<SshCommunication>().ToSelf().InSingletonScope();
        Bind<IRpcJsonCommunication>().To<RpcJsonCommunication>().InSingletonScope();
        Bind<IWriteProjectToDeviceService>().To<WriteProjectToDeviceService>().InSingletonScope();
        Bind<IPLCCommunicationLibrary>().To<PLCCommunicationLibrary>().InSingletonScope();
        Bind<IDelayService>().To<DelayService>().InSingletonScope();
        // A single ProcessDispatcher instance serves both IAgent and IReplyAgent requests.
        Bind<IAgent, IReplyAgent>().To<ProcessDispatcher>().InSingletonScope().WithMetadata(typeName,
            InjectingAgentType.ProcessDispatcher);
        Bind<IAgent>().To<OnlineMode>().InSingletonScope().WithMetadata(typeName,
            InjectingAgentType.OnlineMode);
        Bind<IEnableOnlineModeService>().To<EnableOnlineModeService>().InSingletonScope();
        Bind<IPollOnlineVariableService>().To<PollOnlineVariableService>().InSingletonScope();
    }
}
