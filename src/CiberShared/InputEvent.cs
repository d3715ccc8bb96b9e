namespace CiberShared;

/// <summary>
/// A mouse or keyboard event sent from the admin panel to a PC agent, which replays it.
/// Type: "move", "down", "up", "click", "wheel", "keydown" or "keyup". X and Y are fractions of the
/// screen (0 to 1); Button 0 left, 1 middle, 2 right; Delta is the wheel step; Key the key's name.
/// </summary>
public record InputEvent(string Type, double X, double Y, int Button, int Delta, string? Key);
