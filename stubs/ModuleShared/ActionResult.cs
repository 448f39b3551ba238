// Stand-in for the host panel's SDK (ModuleShared): the outcome of an action the panel asked for.
namespace ModuleShared
{
    public class ActionResult
    {
        public bool Status { get; init; }

        public string Reason { get; init; } = "";

        public static ActionResult Success => new() { Status = true };

        public static ActionResult FailureReason(string reason) => new() { Status = false, Reason = reason };
    }
}
