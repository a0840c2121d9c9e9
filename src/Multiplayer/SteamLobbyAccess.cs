/*
 * Declares three access levels for a Steam lobby, running from invite-only to public.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteBex.Multiplayer;

public enum SteamLobbyAccess
{
    InviteOnly,
    FriendsOnly,
    Public
}
