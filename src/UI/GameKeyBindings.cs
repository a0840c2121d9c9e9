/*
 * Describes a key with optional modifier flags, and a rebindable action that carries its default
 * binding.
 */
using Godot;

namespace ValteBex.UI;

/// <summary>
/// Every modifier defaults to false, so a binding for a bare key needs only its Key.
/// </summary>
internal readonly record struct GameKeyBinding(
	Key Key,
	bool Ctrl = false,
	bool Shift = false,
	bool Alt = false,
	bool Meta = false);

internal sealed record RebindableGameControl(
	string Action,
	string LabelKey,
	string GroupKey,
	GameKeyBinding DefaultBinding);
