/*
 * Shared constants: a daily queue target of 2 and a monthly redemption limit of 60.
 */
namespace BelnoTia.App.Configuration;

public static class RewardPolicy
{
    public const int DailyQueueTarget = 2;
    public const int MonthlyRedemptionLimit = 60;
}
