namespace BelroDor.Expressions;

/// <summary>
/// True is zero, so an unset value reads as True, not Maybe.
/// </summary>
public enum PartialBoolean
{
    True, False, Maybe,
    // The names that the expression classes use for Maybe.
    Indeterminate = Maybe,
    CannotDetermine = Maybe
}
