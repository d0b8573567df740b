/*
 * Ninject constraint that picks, among several bindings of one agent interface, the binding whose
 * metadata under this attribute's full type name equals the requested InjectingAgentType.
 */
using Ninject;
using Ninject.Planning.Bindings;

namespace DeviceCommunication;

public class InjectAgentAttribute : ConstraintAttribute
{
    private InjectingAgentType _agentType;

    public InjectAgentAttribute(InjectingAgentType agentType)
    {
        _agentType = agentType;
    }

    public override bool Matches(IBindingMetadata metadata)
    {
        return metadata.Has(GetType().FullName!) &&
               metadata.Get<InjectingAgentType>(GetType().FullName!) == _agentType;
    }
}
