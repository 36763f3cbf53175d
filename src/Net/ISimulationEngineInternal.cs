/*
 * Extends the simulation engine contract, visible only inside this assembly, with adding and
 * removing channels and channel groups per domain, connected-domain updates per channel, and a
 * disposed flag.
 */
namespace ElviLor.Enc.Net;

internal interface ISimulationEngineInternal : ISimulationEngine
{
    
    bool IsDisposed { get; }
    
    ISimulationEngine AddChannel(IChannel channel, int domain);

    ISimulationEngine RemoveChannel(IChannel channel, int domain);

    ISimulationEngine AddChannelGroup(IChannelGroup channel, int domain);

    ISimulationEngine RemoveChannelGroup(IChannelGroup channel, int domain);

    void UpdateConnectedDomain(int domain, IChannel channel);

    void RemoveConnectedDomain(IChannel channel);
    
}
