/*
 * Exception type that carries only a message, for bridge-level errors.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Belrevex.OkcBridge {
    public sealed class BridgeError : Exception { public BridgeError(string m) : base(m) { } }
}
