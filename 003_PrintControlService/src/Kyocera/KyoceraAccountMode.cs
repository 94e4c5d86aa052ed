/*
 * Three policy values with fixed integers, so reordering keeps the numbers.
 */
namespace PrintControlService.Kyocera;

/// <summary>Device user-account policy.</summary>
public enum KyoceraAccountMode
{
    Unlimited = 0,
    Limited = 1,
    Blocked = 2
}
