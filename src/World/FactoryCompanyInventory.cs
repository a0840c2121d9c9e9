/*
 * Holds one company's state at a factory: a level starting at 1, input and output stock, batch
 * progress in months and a producer pool. Factory reads a null ServiceCapacityFactor as 1.
 */
namespace ValteBex.World;

public sealed class FactoryCompanyInventory
{
    public int Level { get; set; } = 1;
    public bool ProductionEnabled { get; set; } = true;
    public bool ImportsEnabled { get; set; } = true;
    public int PrimaryInput { get; set; }
    public int SecondaryInput { get; set; }
    public int Products { get; set; }
    public int LifetimeProductsProduced { get; set; }
    public double ProcessingProgressMonths { get; set; }
    public decimal? ServiceCapacityFactor { get; set; }
    public decimal ProducerSupplyPool { get; set; }
    public bool ProducerSupplyInitialized { get; set; }
}
