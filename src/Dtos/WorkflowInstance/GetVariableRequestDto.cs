/*
 * Names one variable to read from one workflow instance.
 */
namespace AlveNia.Application.Dtos.WorkflowInstance
{
    public class GetVariableRequestDto
    {
        public int WorkflowInstanceId { get; set; }
        public string Name { get; set; }
    }
}
