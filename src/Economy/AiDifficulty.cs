/*
 * Declares five AI difficulty levels with explicit values 1 through 5 in ascending order.
 */
namespace ValteBex.Economy;

public enum AiDifficulty
{
    Porter = 1,
    Fireman = 2,
    Engineer = 3,
    Dispatcher = 4,
    Railmaster = 5
}
