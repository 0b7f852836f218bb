/*
 * Carries a machine-readable code next to the message. RpcHandler copies both into the error
 * envelope and adds ErrorData as the error's data field.
 */
using System;

namespace PummelPartyMcp.Core
{
    public sealed class RpcException : Exception
    {
        public string Code { get; }
        public object ErrorData { get; }

        public RpcException(string code, string message) : base(message) { Code = code; }
        public RpcException(string code, string message, object errorData) : base(message)
        {
            Code = code;
            ErrorData = errorData;
        }

        /// <summary>
        /// INTERNAL is logged by RpcHandler at error level. INVALID_PARAMS and NOT_FOUND are logged
        /// at debug level.
        /// </summary>
        public static RpcException InvalidParams(string message) => new RpcException("INVALID_PARAMS", message);
        public static RpcException Internal(string message) => new RpcException("INTERNAL", message);
        public static RpcException NotFound(string message) => new RpcException("NOT_FOUND", message);
    }
}
