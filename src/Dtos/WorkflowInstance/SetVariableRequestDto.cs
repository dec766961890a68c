/*
 * Names a variable in one workflow instance and the untyped value to store.
 */
namespace AlveNia.Application.Dtos.WorkflowInstance
{
    public class SetVariableRequestDto
    {
        public int WorkflowInstanceId { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
