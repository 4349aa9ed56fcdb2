/*
 * Messages that name a node by its id. The adder form also carries a SessionStat for that node,
 * while the remover form carries only the id.
 */
namespace Obratia.Stanza.Sessions;

public abstract class NodeSessionStatsChanger
{    
    public string NodeId { get; }

    protected NodeSessionStatsChanger(string nodeId)
    {
        NodeId = nodeId;
    }
}

public class NodeSessionStatsAdder : NodeSessionStatsChanger
{     
    public SessionStat SessionStats { get; }
    
    public NodeSessionStatsAdder(string nodeId, SessionStat sessionStats) : base(nodeId)
    {
        SessionStats = sessionStats;
    }
}

public class NodeSessionStatsRemover : NodeSessionStatsChanger
{
    public NodeSessionStatsRemover(
        string nodeId) : base(nodeId)
    {
    }
}
