/*
 * Shared mutable box whose Current progress channel may be swapped or null.
 */
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

public sealed class ProgressChannelHolder
{
    public IProgressChannel? Current { get; set; }
}
