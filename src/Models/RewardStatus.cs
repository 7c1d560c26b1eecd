/*
 * The five states a reward code record can hold.
 */
namespace BelnoTia.App.Models;

public enum RewardStatus
{
    Pending,
    Queued,
    Redeemed,
    Failed,
    Invalid
}
