/*
 * Connection states a printer passes through, from disconnected to connected.
 */
using System.Resources;
namespace WelviVik.Core
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
    }
} 
