/*
 * Detects gamepad binding collisions by treating each binding as a set of button indices, the
 * primary plus its modifiers. Two bindings clash only when both sets hold exactly the same
 * buttons, in any order.
 */
namespace VoiceInput.Core;

/// <summary>
/// Compares complete gamepad button sets (primary + modifiers, order/slots ignored).
/// </summary>
public static class GamepadBindConflict
{
    /// <summary>Exact-set match: button + modifiers equality, order ignored.</summary>
    public static bool SameButtons(int buttonA, IEnumerable<int>? modifiersA,
                                   int buttonB, IEnumerable<int>? modifiersB)
    {
        // A negative primary index marks an unbound action, which never conflicts with anything.
        if (buttonA < 0 || buttonB < 0)
            return false;

        var setA = Collect(buttonA, modifiersA);
        var setB = Collect(buttonB, modifiersB);
        if (setA.Count != setB.Count)
            return false;
        foreach (var b in setA)
        {
            if (!setB.Contains(b))
                return false;
        }

        return true;
    }

    /// <summary>Name of an already-bound action when a gamepad combo collides; null when free.</summary>
    public static string? FindOwner(
        int button,
        IEnumerable<int>? modifiers,
        IEnumerable<(string Name, int Button, IEnumerable<int>? Modifiers)> taken)
    {
        if (button < 0 || taken == null)
            return null;
        // Returns the first matching name in the enumeration order of the taken list.
        foreach (var (name, takenButton, takenModifiers) in taken)
        {
            if (SameButtons(button, modifiers, takenButton, takenModifiers))
                return name;
        }

        return null;
    }

    private static HashSet<int> Collect(int button, IEnumerable<int>? modifiers)
    {
        var set = new HashSet<int> { button };
        if (modifiers == null)
            return set;
        foreach (var modifier in modifiers)
        {
            // Negative modifiers and repeats of the primary are dropped, so button 3 with
            // modifiers [5, 3, -1] becomes {3, 5} and matches button 5 with modifier [3].
            if (modifier >= 0 && modifier != button)
                set.Add(modifier);
        }

        return set;
    }
}
