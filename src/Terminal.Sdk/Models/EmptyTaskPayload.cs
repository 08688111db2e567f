/*
 * Type with no members, usable as the TPayload of OnTaskCreated when a task carries no data.
 */
namespace Terminal.Sdk.Models
{
    public class EmptyTaskPayload
    {

    }
}
