/*
 * Account change kinds carried by DeviceAccountMutation into UpsertAccountAsync.
 */
namespace PrintControlService.Printers;

public enum DeviceAccountAction
{
    Create = 0,
    SetLimit = 1,
    Disable = 2,
    Enable = 3,
    Delete = 4
}
