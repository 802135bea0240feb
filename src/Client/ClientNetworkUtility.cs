/*
 * Finds this machine's IPv4 address by trying three sources in turn: network interfaces, the DNS
 * entry for the host name, then the local end of a UDP socket. It also checks port strings and
 * whether a TCP port can be bound. Each source catches its own exceptions, logs a warning and
 * returns an empty string, so GetLocalIp simply moves on to the next one. The port helpers are
 * independent of the address lookup.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;

namespace Telbenix.Client
{
    public static class ClientNetworkUtility
    {
        /// <summary>
        /// The first non-empty result wins, so interface data takes precedence over DNS, and DNS
        /// over the socket route. Only when all three come back empty is an error logged and an
        /// empty string returned.
        /// </summary>
        public static string GetLocalIp()
        {
            var localIp = GetLocalIPFromNetworkInterface();
            if (string.IsNullOrEmpty(localIp) == false)
            {
                return localIp;
            }

            localIp = GetLocalIPFromDNS();
            if (string.IsNullOrEmpty(localIp) == false)
            {
                return localIp;
            }

            localIp = GetLocalIPFromSocket();
            if (string.IsNullOrEmpty(localIp) == false)
            {
                return localIp;
            }

            Debug.LogError("failed to get local IP address.");
            return string.Empty;
        }

        private static string GetLocalIPFromNetworkInterface()
        {
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down or are loopback are skipped before any of their
                    // addresses are looked at.
                    if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                        networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var ip in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            // Only IPv4, non-loopback addresses qualify, and 169.254.x.x
                            // link-local addresses are rejected because the OS self-assigns them
                            // when no address was obtained from the network.
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                                IPAddress.IsLoopback(ip.Address) == false &&
                                ip.Address.ToString().StartsWith("169.254") == false)
                            {
                                // The first qualifying address in enumeration order is returned,
                                // so a machine with several active adapters gets whichever is
                                // listed first.
                                return ip.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"failed to find IP address from network interface: {e.Message}");
            }

            return string.Empty;
        }

        private static string GetLocalIPFromDNS()
        {
            try
            {
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    // Unlike the interface path, this filter does not exclude 169.254.x.x
                    // addresses.
                    if (ip.AddressFamily == AddressFamily.InterNetwork && IPAddress.IsLoopback(ip) == false)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"failed to find IP address via DNS: {e.Message}");
            }

            return string.Empty;
        }

        private static string GetLocalIPFromSocket()
        {
            try
            {
                // Connecting a UDP socket sends no packets. It only makes the OS choose a route,
                // which fills in LocalEndPoint with the address of the outgoing interface.
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    socket.Connect("8.8.8.8", 53);
                    var endPoint = socket.LocalEndPoint as IPEndPoint;
                    // This can be null if the endpoint is not an IPEndPoint; GetLocalIp's
                    // IsNullOrEmpty check treats that the same as empty.
                    return endPoint?.Address.ToString();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"failed to find IP address via socket: {e.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts only an integer string in the inclusive range 0 to 60000. For example "8080"
        /// passes, while "65000", "-1", "abc" and whitespace all fail.
        /// </summary>
        public static bool IsValidPort(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
                return false;

            if (!int.TryParse(port, out int portNumber))
                return false;

            return portNumber >= 0 && portNumber <= 60000;
        }

        /// <summary>
        /// Tests TCP only, by binding a listener on all interfaces and releasing it at once. The
        /// port can be taken again between this check and later use.
        /// </summary>
        public static bool IsPortAvailable(int port)
        {
            try
            {
                var tcpListener = new TcpListener(IPAddress.Any, port);
                tcpListener.Start();
                tcpListener.Stop();
                return true;
            }
            catch (SocketException) // 이미 사용 중인 포트
            {
                return false;
            }
            catch
            {
                // Any other failure also counts as unavailable, which includes a port number
                // outside the range TcpListener accepts.
                return false;
            }
        }

        public static bool IsPortAvailable(string port)
        {
            if (int.TryParse(port, out int portNumber))
            {
                // No IsValidPort range check happens here, so a parsed value such as 65000 goes
                // straight to the bind attempt.
                return IsPortAvailable(portNumber);
            }

            return false;
        }
    }
}
