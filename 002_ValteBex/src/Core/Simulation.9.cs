using ValteBex.Ai;
using ValteBex.Campaign;
using ValteBex.Commands;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;
using ValteBex.Trains;
using ValteBex.World;


namespace ValteBex.Core;

public partial class Simulation
{
}
