namespace GondolaCableCar;

/// <summary>
/// One furnishing cell of the Huge cabin: its deck and its X/Z grid coordinates on that deck.
/// Special ranges of X and Z name fixed places (light mounts, wall fixtures, authored cells).
/// </summary>
internal readonly record struct LargeHouseCell(int Deck, int X, int Z);
