/*
 * Result kinds for adapter calls; AdapterResult.Ok is true only for Succeeded.
 */
namespace PrintControlService.Printers;

public enum AdapterOutcome
{
    Succeeded = 0,
    NotSupported = 1,
    Failed = 2
}
