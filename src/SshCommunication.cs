/*
 * Empty class whose only member is a parameterless constructor that does nothing.
 */
namespace DeviceCommunication
{
    internal class SshCommunication
    {
        public SshCommunication()
        {
        
        }
    }
}
