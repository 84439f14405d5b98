/*
 * Declares the target-selection rules as a plain enum whose values count up from 0 in declared
 * order.
 */
namespace TickleYourPawn;

public enum TickleTargetRule
{
    Default,
    AllowMaxFatigue,
    AllowAnyTickle
}
