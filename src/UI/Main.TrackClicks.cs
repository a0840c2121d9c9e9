/*
 * Handles map clicks for laying track and for Track Works edits on a company's finished track,
 * plus window closing and background drawing for the Main control. Track laying takes two clicks.
 * The first click must land on the company's network and is stored in _trackBuildStart. Each later
 * click sends a BuildTrackRouteCommand from that start and then moves the start to the clicked
 * hex. Track Works keeps a set of edge ids in _trackWorksEdgeIds, draws them as a preview in the
 * 3D view, and opens a popup whose buttons send ModifyTrackCommand to upgrade or remove the track.
 * Both paths act only while the human player is president of the selected company.
 */
using System;
using System.Linq;
using Godot;
using ValteBex.Commands;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.UI;

public partial class Main : Control
{
    private void HandleTrackClick(HexCoordinate clickedHex)
    {
        // Shift is read on every click, but it matters only when a route is built, where it is
        // passed as the route-plan flag of the command.
        bool routePlan = Input.IsKeyPressed(Key.Shift);
        if (_selectedCompanyId is null)
        {
            return;
        }

        // If the player has lost the presidency, the view drops back to Inspect mode and the
        // pending start is forgotten, so a later click cannot build for this company.
        if (!HumanPlayerIsPresident(_selectedCompanyId.Value))
        {
            _mode = InteractionMode.Inspect;
            _trackBuildStart = null;
            UpdateTrackLayingPresentation();
            RefreshSelectedHex();
            return;
        }

        if (_trackBuildStart is null)
        {
            // The first click only sets the start point, and it must lie on the company's HQ or
            // existing network; a click anywhere else leaves the start unset.
            if (!_simulation.State.IsCompanyNetworkHex(_selectedCompanyId.Value, clickedHex))
            {
                GD.Print("Track must start from the selected company's HQ or existing network.");
                AddGameMessage("Track must start from the selected company's HQ or existing network.");
                RefreshSelectedHex();
                return;
            }

            // Nothing is built yet, and any old route preview is cleared so it does not linger
            // from a previous route.
            _trackBuildStart = clickedHex;
            _worldView3D.ClearTrackRoutePreview();
            AddGameMessage($"Track build start selected at {clickedHex.Q},{clickedHex.R}.");
            return;
        }

        var start = _trackBuildStart.Value;
        var end = clickedHex;

        try
        {
            ApplyGameCommand(new BuildTrackRouteCommand(
                _selectedCompanyId.Value,
                start,
                end,
                routePlan,
                _trackConstructionMode));
            GD.Print($"Built track from {start.Q},{start.R} to {end.Q},{end.R}");
            AddGameMessage($"Track route queued from {start.Q},{start.R} to {end.Q},{end.R}.");
            // The end becomes the next start, so routes chain together: clicks on A, B and C queue
            // A→B and then B→C.
            _trackBuildStart = end;
            _worldView3D.ClearTrackRoutePreview();
            Refresh();
        }
        catch (InvalidOperationException error)
        {
            // On a failed command the start stays as it was, so the player can simply click a
            // different end hex.
            GD.Print(error.Message);
            AddGameMessage(error.Message);
            RefreshSelectedHex();
        }
    }

    private void OnTrackEdgeSelected(string edgeIdText)
    {
        if (_selectedCompanyId is null || !HumanPlayerIsPresident(_selectedCompanyId.Value)
            || !Guid.TryParse(edgeIdText, out var edgeId))
        {
            return;
        }

        // Only completed track owned by the selected company can be picked; edges that are queued
        // or under construction are rejected.
        var edge = _simulation.State.World.Edges.FirstOrDefault(candidate =>
            candidate.Id == edgeId && candidate.OwnerCompanyId == _selectedCompanyId
            && !candidate.IsUnderConstruction && !candidate.IsQueued);
        if (edge is null)
        {
            AddGameMessage("Select completed track owned by this company.");
            return;
        }

        // A plain click replaces the whole selection with this one edge. A Shift click toggles the
        // edge: if {e1} is selected, Shift-clicking e2 gives {e1, e2}, and Shift-clicking e1 again
        // gives {e2}.
        var additive = Input.IsKeyPressed(Key.Shift);
        if (!additive)
        {
            _trackWorksEdgeIds.Clear();
        }

        if (additive && _trackWorksEdgeIds.Contains(edge.Id))
        {
            _trackWorksEdgeIds.Remove(edge.Id);
        }
        else
        {
            _trackWorksEdgeIds.Add(edge.Id);
        }

        UpdateTrackWorksPreview();
        AddGameMessage($"Track Works: {_trackWorksEdgeIds.Count} segment(s) selected. "
            + "Use Actions for upgrade or removal.");
    }

    private void UpdateTrackWorksPreview()
    {
        // The preview is rebuilt from the world's edge list filtered by id, so an id with no
        // matching edge is not drawn but stays in the set.
        var selected = _simulation.State.World.Edges
            .Where(edge => _trackWorksEdgeIds.Contains(edge.Id)).ToList();
        _worldView3D.SetTrackRoutePreview(selected, null, true, true);
        RefreshTrackWorksActionBar();
    }

    /// <summary>
    /// Drops every selected segment and redraws the empty selection. The mode stays TrackWorks, so
    /// further segments can be picked at once.
    /// </summary>
    private void ClearTrackWorksSelection()
    {
        _trackWorksEdgeIds.Clear();
        UpdateTrackWorksPreview();
    }

    private void ShowTrackWorksActions()
    {
        // Without a selected company or with an empty selection, no dialog opens.
        if (_selectedCompanyId is not { } companyId || _trackWorksEdgeIds.Count == 0)
        {
            return;
        }

        var selectedEdges = _simulation.State.World.Edges
            .Where(edge => _trackWorksEdgeIds.Contains(edge.Id)).ToList();
        // Only single-track edges count as upgradeable, and the upgrade button is disabled when
        // there are none. The cost and salvage figures are both worked out by the state from the
        // whole id set.
        var singleTrackCount = selectedEdges.Count(edge => edge.TrackCapacity == TrackCapacity.Single);
        var upgradeCost = _simulation.State.CalculateTrackUpgradeCost(companyId, _trackWorksEdgeIds);
        var salvage = _simulation.State.CalculateTrackRemovalSalvage(companyId, _trackWorksEdgeIds);
        var dialog = new PopupPanel
        {
            MinSize = new Vector2I(380, 178),
            MaxSize = new Vector2I(380, 178),
            TransparentBg = false,
        };
        dialog.AddThemeStyleboxOverride("panel", GameTheme.Panel(
            new Color(0.055f, 0.065f, 0.075f, 0.985f), GameTheme.Brass));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", DisplayConfirmationSeconds);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", DisplayConfirmationSeconds);
        var box = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(350, 0),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        box.AddThemeConstantOverride("separation", 7);
        var title = new Label { Text = "Track Works" };
        GameTheme.ApplyLabel(title);
        box.AddChild(title);
        var legend = new Label
        {
            Text = $"{selectedEdges.Count} selected  |  {singleTrackCount} upgradeable",
        };
        GameTheme.ApplyLabel(legend, true, 12);
        box.AddChild(legend);
        var upgrade = new Button
        {
            Text = $"Upgrade to Double Track - {upgradeCost:C0}",
            Disabled = singleTrackCount == 0,
        };
        upgrade.TooltipText = "UPGRADE TRACK\n"
            + "Queues the selected single-track segments for conversion.\n"
            + "Cost: 75% of their current replacement cost.";
        GameTheme.ApplyAccentButton(upgrade);
        box.AddChild(upgrade);
        var remove = new Button { Text = $"Remove Track - salvage {salvage:C0}" };
        remove.TooltipText = "REMOVE TRACK\n"
            + "Returns 15% salvage.\n"
            + "Affected services stop automatically at a safe route stop.";
        GameTheme.ApplyButton(remove);
        box.AddChild(remove);
        margin.AddChild(box);
        dialog.AddChild(margin);
        // Tells the hide handler whether a button already committed an action, so that only a
        // dismissal without an action is reported as a cancel.
        var actionCommitted = false;

        upgrade.Pressed += () =>
        {
            try
            {
                // A copy of the selection set is passed in; the set is cleared only after the command
                // succeeds. On failure, the dialog closes and the hide handler clears it as a cancel.
                ApplyGameCommand(new ModifyTrackCommand(companyId, _trackWorksEdgeIds.ToList(), false));
                AddGameMessage($"Track upgrade queued for {singleTrackCount} segment(s).");
                actionCommitted = true;
                dialog.QueueFree();
                ClearTrackWorksSelection();
            }
            catch (InvalidOperationException error)
            {
                AddGameMessage(error.Message);
                dialog.QueueFree();
            }
        };

        remove.Pressed += () =>
        {
            try
            {
                // Follows the same flow as upgrade, but the flag is true, which asks for removal
                // instead of conversion.
                ApplyGameCommand(new ModifyTrackCommand(companyId, _trackWorksEdgeIds.ToList(), true));
                AddGameMessage("Track removed. Affected services stop automatically at a safe route stop.");
                actionCommitted = true;
                dialog.QueueFree();
                ClearTrackWorksSelection();
            }
            catch (InvalidOperationException error)
            {
                AddGameMessage(error.Message);
                dialog.QueueFree();
            }
        };

        // Any hide that comes without a committed action counts as a cancel and empties the
        // selection; the dialog is queued for freeing either way.
        dialog.PopupHide += () =>
        {
            if (!actionCommitted)
            {
                AddGameMessage("Track Works canceled.");
                ClearTrackWorksSelection();
            }

            dialog.QueueFree();
        };
        AddChild(dialog);
        // The popup opens 12 px below and to the right of the cursor, clamped to stay 8 px from
        // the right and bottom edges and at least 40 px from the top. For example, on a 1280×720
        // viewport with the mouse at (1200, 700): x = clamp(1212, 8, 892) = 892 and y = clamp(712,
        // 40, 534) = 534.
        var mouse = GetViewport().GetMousePosition();
        var mouseInt = new Vector2I(Mathf.RoundToInt(mouse.X), Mathf.RoundToInt(mouse.Y));
        var size = new Vector2I(380, 178);
        var screen = GetViewportRect().Size;
        var origin = new Vector2I(
            Math.Clamp(mouseInt.X + 12, 8, (int)screen.X - size.X - 8),
            Math.Clamp(mouseInt.Y + 12, 40, (int)screen.Y - size.Y - 8));
        dialog.Popup(new Rect2I(origin, size));
    }

    private void OnCloseRequested()
    {
        // The window position is saved before quitting so that it is written while the window
        // still exists.
        SaveMainWindowPosition();
        GD.Print("Close requested");
        QuitGame();
    }

    public override void _Draw()
    {
        // Fills the whole control with the theme background, then draws two horizontal divider
        // lines: one at y = 31 and one 36 px above the bottom edge.
        var full = new Rect2(Vector2.Zero, Size);
        DrawRect(full, GameTheme.Background);
        DrawLine(new Vector2(0, 31), new Vector2(Size.X, 31), new Color("#2A332F"));
        DrawLine(new Vector2(0, Size.Y - 36), new Vector2(Size.X, Size.Y - 36), new Color("#2A332F"));
    }
}
