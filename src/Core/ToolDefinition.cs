using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// One tool as it is registered: a read runs its handler with the call's context; a write
    /// parses its arguments on the calling thread, then waits in the write queue and runs behind
    /// its <see cref="WriteGuard"/> on the main thread.
    /// </summary>
    public sealed class ToolDefinition
    {
        public string Name { get; }
        public bool IsWrite { get; }
        /// <summary>The call's time limit; null uses the main-thread timeout of the call.</summary>
        public TimeSpan? Timeout { get; }
        /// <summary>Reads only.</summary>
        public Func<ToolContext, object> ReadHandler { get; }
        /// <summary>Writes only.</summary>
        public WriteGuard Guard { get; }
        /// <summary>Writes only; null when the write takes no arguments.</summary>
        public Func<ToolContext, object> Parse { get; }
        /// <summary>Writes only; settles the invocation's completion now or in a later frame.</summary>
        public Action<WriteInvocation> Execute { get; }

        private ToolDefinition(string name, bool isWrite, TimeSpan? timeout, Func<ToolContext, object> readHandler,
            WriteGuard guard, Func<ToolContext, object> parse, Action<WriteInvocation> execute)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("a tool needs a name", nameof(name));
            Name = name;
            IsWrite = isWrite;
            Timeout = timeout;
            ReadHandler = readHandler;
            Guard = guard;
            Parse = parse;
            Execute = execute;
        }

        public static ToolDefinition Read(string name, Func<ToolContext, object> handler) =>
            new ToolDefinition(name, false, null, handler ?? throw new ArgumentNullException(nameof(handler)), null, null, null);

        public static ToolDefinition Write(string name, WriteGuard guard, Func<ToolContext, object> parse,
            Action<WriteInvocation> execute, TimeSpan? timeout = null) =>
            new ToolDefinition(name, true, timeout, null,
                guard ?? throw new ArgumentNullException(nameof(guard)), parse,
                execute ?? throw new ArgumentNullException(nameof(execute)));
    }

    /// <summary>A tool the registry holds, ready to be called by the RPC handler.</summary>
    public sealed class RegisteredTool
    {
        private readonly ToolRegistry m_registry;

        public ToolDefinition Definition { get; }

        internal RegisteredTool(ToolRegistry registry, ToolDefinition definition)
        {
            m_registry = registry;
            Definition = definition;
        }

        /// <summary>
        /// A read returns its handler's result. A write parses its arguments here, on the calling
        /// thread, then blocks until the queued write has run on the main thread.
        /// </summary>
        public object Invoke(ToolContext ctx)
        {
            ToolDefinition def = Definition;
            if (!def.IsWrite) return def.ReadHandler(ctx);
            object args = ToolRegistry.ParseWriteArgs(def, ctx);
            return ctx.Dispatcher.Invoke(
                completion => m_registry.WriteQueue.Enqueue(def.Name, completion,
                    queued => m_registry.StartGuarded(def, ctx, args, queued)),
                def.Timeout ?? ctx.MainThreadTimeout);
        }
    }

    /// <summary>
    /// One write as its Execute sees it: the parsed arguments and the completion it settles.
    /// </summary>
    public sealed class WriteInvocation
    {
        public object Args { get; }
        public IWorkCompletion Completion { get; }

        internal WriteInvocation(object args, IWorkCompletion completion)
        {
            Args = args;
            Completion = completion;
        }

        public T ArgsAs<T>() => (T)Args;

        /// <summary>
        /// The last refusal point before the write changes anything: refuses with TIMEOUT when
        /// less than <paramref name="minimumRemaining"/> of the call's time is left, or when the
        /// caller has already given up.
        /// </summary>
        public void Commit(TimeSpan minimumRemaining)
        {
            TimeSpan left = Completion.Remaining;
            if (left < minimumRemaining)
                throw new RpcException("TIMEOUT", string.Format(
                    "only {0:0.#} s of the call's time limit was left, the change needs {1:0.#} s; nothing was changed (safe to retry)",
                    Math.Max(0, left.TotalSeconds), minimumRemaining.TotalSeconds));
            if (!Completion.TryCommit())
                throw new RpcException("TIMEOUT",
                    "the call was given up (time limit passed) before the change began; nothing was changed (safe to retry)");
        }

        public void Complete(object result) { Completion.SetResult(result); }
        public void Fail(Exception error) { Completion.SetException(error); }
    }
}
