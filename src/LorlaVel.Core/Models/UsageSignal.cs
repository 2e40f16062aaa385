/*
 * Names two usage signals; numbering starts at 1, so the default 0 matches neither.
 */
namespace LorlaVel.Core.Models;

public enum UsageSignal
{
    ExternalCopy = 1,
    Retrieval
}
