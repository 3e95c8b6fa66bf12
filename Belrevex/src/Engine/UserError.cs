/*
 * Defines the exception type the drivers throw with a user-facing message.
 */
using System;

namespace Belrevex.Engine
{
    public sealed class UserError : Exception { public UserError(string m) : base(m) { } }
}
