/*
 * SetSchedule throws away the previous rows and builds the panel again from the route, the train
 * and the service. For each leg it adds a heading, then either one editor per carriage or one per
 * carriage kind. Every editor it creates goes into _editors, and the Disabled setter reaches the
 * editors through that list. AddEditor gives each new editor the stored disabled state, so the
 * panel can be disabled before or after a rebuild. Edits reach OrderChanged through closures that
 * capture the leg index and the carriage ids when the editor is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ValteBex.Core;
using ValteBex.Trains;

namespace ValteBex.UI;

/// <summary>
/// Lists a service's schedule leg by leg with the carriage orders worked at each leg's start stop.
/// With individual carriages on, every carriage has its own editor; otherwise one editor per
/// carriage kind sets all carriages of that kind together. OrderChanged reports the leg index, the
/// ids of every carriage the edit applies to and the new order.
/// </summary>
public partial class ScheduleListPanel : VBoxContainer
{
    /// <summary>
    /// Holds the editors from the last SetSchedule, so the Disabled setter can reach them. It is
    /// emptied on every rebuild.
    /// </summary>
    private readonly List<CarriageSlotEditor> _editors = [];
    /// <summary>
    /// Kept apart from the editors so that editors created later start in the same state.
    /// </summary>
    private bool _disabled;

    /// <summary>
    /// The leg index is zero-based, as in route.Legs; the heading shows it plus one.
    /// </summary>
    public event Action<int, IReadOnlyList<Guid>, CarriageLegOrder>? OrderChanged;

    public ScheduleListPanel()
    {
        AddThemeConstantOverride("separation", 8);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    public bool Disabled
    {
        get => _disabled;
        // Stores the flag first, so that editors added later also pick it up, then pushes it to
        // each editor that exists now.
        set
        {
            _disabled = value;
            foreach (CarriageSlotEditor editor in _editors)
                editor.Disabled = value;
        }
    }

    public void SetSchedule(
        GameState state,
        TrainRoute route,
        CompanyTrain train,
        TrainService service,
        bool individualCarriages,
        Func<CarriageKind, string> kindLabel,
        Func<CarriageOrder, string> orderLabel,
        Func<CarriageLoadType, string> loadLabel)
    {
        // RemoveChild detaches each old row at once, so the old rows leave the layout before the
        // new ones are added. QueueFree then frees them at the end of the frame.
        foreach (Node child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }
        // Emptied so the Disabled setter never touches editors from a previous schedule.
        _editors.Clear();

        // Legs are tested first, so a route with no legs and a train with no carriages shows the
        // legs message.
        if (route.Legs.Count == 0 || train.Carriages.Count == 0)
        {
            var empty = new Label
            {
                Text = route.Legs.Count == 0 ? "This route has no legs yet." : "This train has no carriages to order.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            GameTheme.ApplyLabel(empty, muted: true, fontSize: 13);
            AddChild(empty);
            return;
        }

        for (int legIndex = 0; legIndex < route.Legs.Count; legIndex++)
        {
            TrainScheduleLeg routeLeg = route.Legs[legIndex];
            // The from stop is where this leg's orders are worked, so the loadable types below are
            // taken at that stop.
            TrainScheduleStop from = route.Stops[routeLeg.FromStopIndex];
            TrainScheduleStop to = route.Stops[routeLeg.ToStopIndex];
            // A leg is marked current only while the service runs. For example, CurrentLegIndex 2
            // highlights "Leg 3".
            bool current = service.IsRunning && train.CurrentLegIndex == legIndex;
            var heading = new Label
            {
                Text = $"{(current ? "● " : "")}Leg {legIndex + 1}: at {from.Name}, then to {to.Name}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            GameTheme.ApplyLabel(heading, fontSize: 14, accent: current);
            AddChild(heading);

            // legOrders stays null when the service has no orders for this leg, and then every
            // carriage falls back to a default order.
            service.OrdersByLegIndex.TryGetValue(legIndex, out Dictionary<Guid, CarriageLegOrder>? legOrders);
            // Returns the carriage's saved order for this leg if there is one, otherwise a default
            // built from the state, the company, the route and the leg. The result is only handed
            // to the editor here.
            CarriageLegOrder OrderFor(TrainCarriage carriage) =>
                legOrders != null && legOrders.TryGetValue(carriage.Id, out CarriageLegOrder? order)
                    ? order
                    : TrainLoadoutService.CreateDefaultOrder(state, route.CompanyId, route, legIndex, carriage);

            // A for-loop variable is shared by all iterations, so lambdas that captured legIndex
            // directly would all report the final value, route.Legs.Count.
            int leg = legIndex;
            if (individualCarriages)
            {
                // Counts carriages from 1 in train order, giving labels such as "2. <kind label>
                // (40)" for a carriage of capacity 40.
                int number = 0;
                foreach (TrainCarriage carriage in train.Carriages)
                {
                    number++;
                    TrainCarriage target = carriage;
                    AddEditor(
                        $"{number}. {kindLabel(carriage.Kind)} ({carriage.Capacity})",
                        OrderFor(carriage),
                        TrainLoadoutService.GetLoadableTypesAtStop(state, route.CompanyId, from, carriage),
                        order => OrderChanged?.Invoke(leg, [target.Id], order),
                        orderLabel,
                        loadLabel);
                }
            }
            else
            {
                // The group editor starts from the first carriage's order, and an edit is copied to
                // every carriage of the kind.
                foreach (IGrouping<CarriageKind, TrainCarriage> group in train.Carriages.GroupBy(carriage => carriage.Kind))
                {
                    // The group is materialised once, so the label count and the ids sent on an
                    // edit come from the same list. With three carriages of a kind, the label
                    // reads "<kind label> ×3" and an edit sends all three ids. GroupBy keeps the
                    // order in which each kind first appears in the train.
                    List<TrainCarriage> carriages = group.ToList();
                    AddEditor(
                        carriages.Count == 1 ? kindLabel(group.Key) : $"{kindLabel(group.Key)} ×{carriages.Count}",
                        OrderFor(carriages[0]),
                        TrainLoadoutService.GetLoadableTypesAtStop(state, route.CompanyId, from, carriages[0]),
                        order => OrderChanged?.Invoke(leg, carriages.Select(carriage => carriage.Id).ToList(), order),
                        orderLabel,
                        loadLabel);
                }
            }
        }
    }

    private void AddEditor(
        string label,
        CarriageLegOrder order,
        IReadOnlyList<CarriageLoadType> loadTypes,
        Action<CarriageLegOrder> changed,
        Func<CarriageOrder, string> orderLabel,
        Func<CarriageLoadType, string> loadLabel)
    {
        // Takes the stored flag, so a rebuild of a disabled panel yields disabled editors.
        var editor = new CarriageSlotEditor(label, order, loadTypes, orderLabel, loadLabel) { Disabled = _disabled };
        // changed is the closure that already carries the leg index and the carriage ids.
        editor.Changed += changed;
        _editors.Add(editor);
        AddChild(editor);
    }
}
