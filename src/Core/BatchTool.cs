using System;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core {
  // run_batch: a batch is a list of steps, each naming a registered tool and its parameters; the
  // runner executes them in order and writes a per-step report. Step validation is all-at-once
  // (`BatchPlan`); execution is `BatchRunner`'s.
  //
  // The steps reuse the registered tool definitions as-is: the step's `tool` is looked up in the
  // registry, non-write tools run synchronously on the main thread, and write tools go through
  // ToolRegistry.ParseWriteArgs + StartGuarded exactly like a top-level call.
  public static class BatchTool {
    // outer budget: big enough for a few screenshots plus motion watching. Each step's deadline is
    // capped by it (minus the runner's reply margin).
    public static readonly TimeSpan BatchTimeout = TimeSpan.FromSeconds(120);

    public static void Register(ToolRegistry registry, FramePoller poller, Func<TimeSpan> clock = null) {
      registry.Register(ToolDefinition.Write(
        "run_batch", WriteGuard.OpenMod(false),
        ctx => BatchPlan.Parse(ctx.Params, name => Lookup(registry, ctx, name)),
        inv => {
          var runner = new BatchRunner(inv.ArgsAs<BatchPlan>(), inv.Completion, new RegistryStepExecutor(registry), clock);
          // Start returns true when every step settled within the call. Only otherwise is Tick
          // polled each frame.
          if (!runner.Start()) poller.Add(runner.Tick);
        },
        // The nested tools each have their own timeout; the runner enforces its own per-step
        // budget inside this window.
        timeout: BatchTimeout));
    }

    // Metadata for one step's tool, snapshotted at validation time. The parse delegate runs in the
    // tool's own parse environment, exactly like a top-level argument parse.
    static BatchToolInfo Lookup(ToolRegistry registry, ToolContext outer, string name) {
      RegisteredTool found;
      if (!registry.TryGet(name, out found)) return null;
      ToolDefinition def = found.Definition;
      // A tool without its own timeout falls back to the outer context's main-thread timeout.
      TimeSpan timeout = def.Timeout ?? outer.MainThreadTimeout;
      var info = new BatchToolInfo { IsWrite = def.IsWrite, Timeout = timeout };
      // Only write tools get a parse delegate. It runs through InlineDispatcher, so the parse has
      // to settle within the call.
      if (def.IsWrite) info.Parse = p => ToolRegistry.ParseWriteArgs(def, new ToolContext(name, p, InlineDispatcher.Instance, timeout));
      return info;
    }

    // Starts one resolved step: look the tool up now (it may have been unregistered since), run read
    // handlers with the resolved params, and use write steps' pre-parsed args when present.
    internal sealed class RegistryStepExecutor : IBatchStepExecutor {
      readonly ToolRegistry m_registry;
      public RegistryStepExecutor(ToolRegistry registry) { m_registry = registry; }
      public void Start(BatchStep step, JObject resolvedParams, IWorkCompletion completion) {
        RegisteredTool found;
        if (!m_registry.TryGet(step.Tool, out found)) {
          // A tool removed since validation fails only this step, and the batch carries on unless
          // StopOnError.
          completion.SetException(RpcException.Internal("tool '" + step.Tool + "' is no longer registered"));
          return;
        }
        ToolDefinition def = found.Definition;
        // Falls back to the step's raw params when resolution produced null.
        var ctx = new ToolContext(step.Tool, resolvedParams ?? step.Params, InlineDispatcher.Instance, step.Timeout);
        if (!def.IsWrite) {
          // Read handlers run synchronously. A throw here reaches the runner's catch around Start,
          // which settles the step as failed.
          completion.SetResult(def.ReadHandler(ctx));
          return;
        }
        // Args parsed at validation are reused; otherwise they are parsed now from the resolved
        // params.
        object args = step.PreParsed ? step.PreParsedArgs : ToolRegistry.ParseWriteArgs(def, ctx);
        m_registry.StartGuarded(def, ctx, args, completion);
      }
    }
  }

  // Runs a tool synchronously when it needs only the current frame: the work must settle its
  // completion during Invoke. Throws the settled exception; work that would need more than one
  // frame is an internal error.
  public sealed class InlineDispatcher : IMainThreadDispatcher {
    public static readonly InlineDispatcher Instance = new InlineDispatcher();

    public object Invoke(Action<IWorkCompletion> start, TimeSpan timeout) {
      var done = new SyncCompletion();
      start(done);
      // Work that has not settled by the time start returns is refused rather than waited for.
      if (!done.Done) throw RpcException.Internal("this tool needs more than one frame and cannot run inside run_batch");
      // Rethrows the settled exception with its original stack trace.
      if (done.Error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(done.Error).Throw();
      return done.Result;
    }

    sealed class SyncCompletion : IWorkCompletion {
      public bool Done;
      public object Result;
      public Exception Error;
      public bool IsCancelled { get { return false; } }
      public bool TryCommit() { return !Done; }
      public TimeSpan Remaining { get { return TimeSpan.MaxValue; } }
      public void SetResult(object result) { if (!Done) { Result = result; Done = true; } }
      public void SetException(Exception error) { if (!Done) { Error = error; Done = true; } }
    }
  }
}
