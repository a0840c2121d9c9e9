namespace ValteBex.Scores;

/// <summary>Определение глобальной таблицы.</summary>
public sealed record GlobalLeaderboardDefinition(
    string Name,
    bool CreateIfMissing);
