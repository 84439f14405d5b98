/*
 * Lists recipient reactions as an enum with implicit values, so Playful is 0 and Conflicted is 5.
 */
namespace TickleYourPawn.Utility;

public enum TickleOutcome
{
    Playful,
    Enjoyed,
    Annoyed,
    Humiliated,
    Torture,

    Conflicted
}
