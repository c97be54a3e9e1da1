/*
 * Captures a MachineComponents snapshot of the current machine on demand.
 */
namespace BribeTo.Security.Fingerprint;

public interface IMachineComponentsProvider
{
    MachineComponents Capture();
}
