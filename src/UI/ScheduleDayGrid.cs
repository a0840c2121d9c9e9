using System;
using System.Collections.Generic;
using Godot;
using ValteBex.Trains;

namespace ValteBex.UI;

/// <summary>
/// The departure grid of one run of a service's timetable: a row per leg and a column per
/// departure policy, with exactly one policy chosen in each row. The leg the train is on now is
/// marked. PolicyChanged reports the leg index and the newly chosen policy.
/// </summary>
public partial class ScheduleDayGrid : GridContainer
{
    private static readonly ServiceDeparturePolicy[] Policies = Enum.GetValues<ServiceDeparturePolicy>();
    private readonly List<Button> _cells = [];
    private bool _disabled;

    public event Action<int, ServiceDeparturePolicy>? PolicyChanged;

    public ScheduleDayGrid()
    {
        Columns = Policies.Length + 1;
        AddThemeConstantOverride("h_separation", 6);
        AddThemeConstantOverride("v_separation", 4);
    }

    public bool Disabled
    {
        get => _disabled;
        set
        {
            _disabled = value;
            foreach (Button cell in _cells)
                cell.Disabled = value;
        }
    }

    /// <param name="legLabels">One label per leg, in leg order.</param>
    /// <param name="legPolicies">The chosen policy of each leg, in the same order.</param>
    /// <param name="currentLegIndex">The leg to mark, or -1 for none.</param>
    public void SetSchedule(
        IReadOnlyList<string> legLabels,
        IReadOnlyList<ServiceDeparturePolicy> legPolicies,
        int currentLegIndex,
        Func<ServiceDeparturePolicy, string> policyLabel)
    {
        foreach (Node child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }
        _cells.Clear();

        AddChild(new Control());
        foreach (ServiceDeparturePolicy policy in Policies)
        {
            var heading = new Label
            {
                Text = policyLabel(policy),
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(72, 0)
            };
            GameTheme.ApplyLabel(heading, muted: true, fontSize: 11);
            AddChild(heading);
        }

        for (int legIndex = 0; legIndex < legLabels.Count; legIndex++)
        {
            var legLabel = new Label
            {
                Text = (legIndex == currentLegIndex ? "● " : "") + legLabels[legIndex],
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(140, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            GameTheme.ApplyLabel(legLabel, fontSize: 13, accent: legIndex == currentLegIndex);
            AddChild(legLabel);

            // One button group per row keeps a single policy pressed on each leg.
            var group = new ButtonGroup();
            ServiceDeparturePolicy chosen = legIndex < legPolicies.Count ? legPolicies[legIndex] : ServiceDeparturePolicy.DepartAfterLoading;
            foreach (ServiceDeparturePolicy policy in Policies)
            {
                var cell = new Button
                {
                    ToggleMode = true,
                    ButtonGroup = group,
                    ButtonPressed = policy == chosen,
                    Text = policy == chosen ? "✓" : "",
                    Disabled = _disabled,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    CustomMinimumSize = new Vector2(0, 26),
                    TooltipText = policyLabel(policy)
                };
                GameTheme.ApplyButton(cell, policy == chosen);
                int leg = legIndex;
                ServiceDeparturePolicy cellPolicy = policy;
                cell.Pressed += () =>
                {
                    if (cellPolicy != chosen)
                        PolicyChanged?.Invoke(leg, cellPolicy);
                };
                _cells.Add(cell);
                AddChild(cell);
            }
        }
    }
}
