/*
 * Activation status; Activated is 0, so default(ActivationState) reads as Activated.
 */
namespace BribeTo.Security.Activation;

public enum ActivationState
{
    Activated = 0,
    NotActivated = 1,
    ForeignMachine = 2
}
