/*
 * Finds, by reflection, every concrete ICommand type in the command assembly and checks that each
 * survives a MultiplayerCommandJson round trip. Sample fills each constructor parameter with a
 * distinct, non-default value, so a dropped or swapped field shows up when the JSON of the
 * original and the copy is compared.
 */
using System.Reflection;
using System.Text.Json;
using ValteBex.Commands;
using ValteBex.Multiplayer;
using ValteBex.Trains;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class MultiplayerCommandTests
{
    /// <summary>
    /// Shared counter. Each Sample call increments it first, so the first int is 1 and the first
    /// decimal 1.5.
    /// </summary>
    private static int _next;

    /// <summary>A distinct, non-default value for every constructor parameter type the command records use.</summary>
    private static object Sample(Type type)
    {
        var n = ++_next;
        // Nullable parameters such as int? are filled with a sample of their underlying type.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(Guid)) return Guid.NewGuid();
        if (type == typeof(int)) return n;
        if (type == typeof(decimal)) return n + 0.5m;
        if (type == typeof(bool)) return true;
        if (type == typeof(string)) return $"text-{n}";
        if (type == typeof(HexCoordinate)) return new HexCoordinate(n, -n);
        // Takes the last entry of Enum.GetValues, which is sorted by underlying value.
        if (type.IsEnum) return Enum.GetValues(type).Cast<object>().Last();
        if (type == typeof(List<Guid>)) return new List<Guid> { Guid.NewGuid(), Guid.NewGuid() };
        if (type == typeof(TrainRoute))
            return new TrainRoute { CompanyId = Guid.NewGuid(), Name = "Line", Stops = [new TrainScheduleStop { CityId = Guid.NewGuid(), Name = "A", Location = new(1, 2) }] };
        if (type == typeof(TrainService))
            return new TrainService
            {
                CompanyId = Guid.NewGuid(), TrainRouteId = Guid.NewGuid(), CompanyTrainId = Guid.NewGuid(), Name = "Service", IsRunning = true,
                OrdersByLegIndex = { [0] = new() { [Guid.NewGuid()] = new CarriageLegOrder { LoadType = CarriageLoadType.Coal } } }
            };
        // A parameter type with no case here fails the test, so new command parameter types need a
        // sample.
        throw new InvalidOperationException($"No sample for {type.Name}.");
    }

    [Fact]
    public void EveryCommandRecord_RoundTripsThroughMultiplayerJson()
    {
        var commandTypes = typeof(ICommand).Assembly.GetTypes()
            .Where(type => typeof(ICommand).IsAssignableFrom(type) && type is { IsInterface: false, IsAbstract: false })
            .ToList();
        // Guards against reflection finding few or no command types.
        Assert.True(commandTypes.Count >= 60);

        foreach (var type in commandTypes)
        {
            // Uses the constructor with the most parameters, so every field is set.
            var constructor = type.GetConstructors().OrderByDescending(candidate => candidate.GetParameters().Length).First();
            var command = (ICommand)constructor.Invoke(constructor.GetParameters().Select(parameter => Sample(parameter.ParameterType)).ToArray());

            var copy = MultiplayerCommandJson.FromJson(MultiplayerCommandJson.ToJson(command));

            Assert.IsType(type, copy);
            // Both objects are serialised as the concrete type and compared as text. Record
            // equality would compare List members by reference and fail even on a correct copy.
            Assert.Equal(JsonSerializer.Serialize(command, type), JsonSerializer.Serialize(copy, type));
        }
    }
}
