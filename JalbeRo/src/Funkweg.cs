/*
 * Defines a three-value enumeration stored in one byte.
 */
namespace JalbeRo;

/// <summary>
/// Unassigned members count up from zero: Nahfunk 0, Leitstelle 1, Direkt 2.
/// </summary>
public enum Funkweg : byte { Nahfunk, Leitstelle, Direkt }
