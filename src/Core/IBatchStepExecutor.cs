using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>Starts one batch step with its resolved params; the step settles <c>completion</c>.</summary>
    public interface IBatchStepExecutor
    {
        void Start(BatchStep step, JObject resolvedParams, IWorkCompletion completion);
    }
}
