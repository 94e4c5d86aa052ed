/*
 * Stored per print job; PathLockWorker queues rejects for jobs marked Hold.
 */
namespace PrintControlService.Core.Models;

public enum PrintDecision
{
    Allow = 0,
    Block = 1,
    Hold = 2
}
