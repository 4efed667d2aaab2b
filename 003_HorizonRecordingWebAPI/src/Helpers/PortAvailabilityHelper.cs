using System.Net;
using System.Net.Sockets;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.ViewModels;

namespace Horizon.Recording.WebAPI.Helpers;

/// <summary>
/// Checks whether a set of proposed TCP ports can actually be bound by this process.
/// Ports that the current settings already bind are treated as available.
/// </summary>
public static class PortAvailabilityHelper
{
    /// <summary>
    /// Returns null when every port the proposed settings would actually bind is free,
    /// or a human-readable error message identifying which port is unavailable.
    ///
    /// Only checks whether a listener can be created on the port.
    /// </summary>
    public static string? ValidateProposedPortSettings(PortSettingsViewModel? proposed, ServiceSettings current)
    {
        if (proposed == null) return "Invalid port settings";
        if (!proposed.MultiPortEnabled)
        {
            // In single-port mode only the agent port is bound, so the admin and internal values
            // are ignored even if they collide.
            if (!IsPortAvailableForBinding(proposed.AgentPort, IPAddress.Any, CurrentlyOwnsExternalPort(current, proposed.AgentPort)))
                return FormatInUseMessage("Agent", proposed.AgentPort);
            return null;
        }

        // Checks run in a fixed order and stop at the first failure, so only one role is reported
        // per call.
        if (!IsPortAvailableForBinding(proposed.AgentPort, IPAddress.Any, CurrentlyOwnsExternalPort(current, proposed.AgentPort)))
            return FormatInUseMessage("Agent", proposed.AgentPort);
        if (!IsPortAvailableForBinding(proposed.AdminPort, IPAddress.Any, CurrentlyOwnsExternalPort(current, proposed.AdminPort)))
            return FormatInUseMessage("Admin", proposed.AdminPort);
        // The internal port binds only on loopback, so it is probed there and counts as owned only
        // if the current settings also bind it internally.
        if (!IsPortAvailableForBinding(proposed.InternalPort, IPAddress.Loopback, CurrentlyOwnsLoopbackPort(current, proposed.InternalPort)))
            return FormatInUseMessage("Internal main", proposed.InternalPort);
        return null;
    }

    private static bool CurrentlyOwnsExternalPort(ServiceSettings current, int port)
    {
        if (!current.MultiPortEnabled)
            return current.AgentPort == port;
        // In single-port mode the current admin port is not bound, so matching it does not count
        // as ownership.
        return current.AgentPort == port || current.AdminPort == port;
    }

    private static bool CurrentlyOwnsLoopbackPort(ServiceSettings current, int port)
        => current.MultiPortEnabled && current.InternalPort == port;

    private static string FormatInUseMessage(string roleLabel, int port)
        => $"{roleLabel} port {port} is already in use on this server. Choose a different port.";

    /// <summary>
    /// Returns true if the check is skipped or a listener can be created on the given
    /// address/port right now. This is a best-effort check -- another process may
    /// take the port between this check and the actual bind.
    /// </summary>
    internal static bool IsPortAvailableForBinding(int port, IPAddress address, bool skipCheck)
    {
        // A port the running service already holds would fail the probe against itself, so it is
        // accepted without opening a listener.
        if (skipCheck) return true;

        TcpListener? probe = null;
        try
        {
            probe = new TcpListener(address, port);
            probe.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            // The probe listener is always released so the real bind can take the port afterwards.
            try { probe?.Stop(); } catch { /* best effort only */ }
        }
    }
}
