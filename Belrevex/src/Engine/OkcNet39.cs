/*
 * Decides whether an exception means the connection was never established, which lets the drivers
 * report failed instead of unknown.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Belrevex.Engine
{
    internal static class OkcNet39
    {
        public static bool ConnectFailure(Exception ex)
        {
            // The whole InnerException chain is checked, since a socket error may arrive wrapped
            // inside another exception. The first match ends the search with true.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                var we = e as System.Net.WebException;
                if (we != null && (we.Status == System.Net.WebExceptionStatus.ConnectFailure || we.Status == System.Net.WebExceptionStatus.NameResolutionFailure)) return true;
                var se = e as System.Net.Sockets.SocketException;
                if (se != null && (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused || se.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable || se.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable || se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound)) return true;
            }
            return false;
        }
    }
}
