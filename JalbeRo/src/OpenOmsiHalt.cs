/*
 * Defines one small immutable value type that compares by value across its three fields.
 */
namespace JalbeRo;

/// <summary>
/// Positional parameters become init-only properties, and equality compares Id, AbSek and Haelt
/// together.
/// </summary>
public readonly record struct OpenOmsiHalt(
    uint Id,
    int AbSek,
    bool Haelt);
