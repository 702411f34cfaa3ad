/*
 * Records one item entered into a lock so far, ordered by StepOrder.
 */
namespace Bratano.Core.Models;

public class SequenceProgressStep
{
    public int Id { get; set; }
    public int SequenceLockId { get; set; }
    public int StepOrder { get; set; }
    public int ItemDefinitionId { get; set; }
}
