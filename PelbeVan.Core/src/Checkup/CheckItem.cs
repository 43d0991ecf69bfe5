namespace PelbeVan.Core.Checkup;

/// <summary>What the check is about.</summary>
public enum CheckupArea
{
    /// <summary>
    /// Values follow declaration order from 0, so Pc is 0 and Game is 3.
    /// </summary>
    Pc,
    Display,
    Network,
    Game
}

/// <summary>Status of a checkup item.</summary>
public enum CheckupState { ToDo, AutoInGame, Ok, Info }

/// <summary>How much an item matters.</summary>
public enum CheckupImpact { High, Medium, Low }
