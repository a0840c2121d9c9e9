/*
 * Declares four ways a multiplayer player slot can be controlled: Host, Remote, Ai or Closed.
 */
namespace ValteBex.Multiplayer;

public enum MultiplayerPlayerControl
{
    Host,
    Remote,
    Ai,
    Closed
}
