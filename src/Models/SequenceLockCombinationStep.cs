/*
 * One item in a combination, ordered within it by StepOrder.
 */
namespace Bratano.Core.Models;

public class SequenceLockCombinationStep
{
    public int Id { get; set; }
    public int SequenceLockCombinationId { get; set; }
    public int StepOrder { get; set; }
    public int ItemDefinitionId { get; set; }
}
