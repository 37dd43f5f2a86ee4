/*
 * The day-cycle choices: 星期日 = 7 wraps to Sunday, and 每n分 = 8 would give Monday.
 */
namespace calbeTia
{
    // (int)值 % 7 == DayOfWeek
    public enum enum日周期
    {
        每日 = 0,
        星期一 = 1,
        星期二 = 2,
        星期三 = 3,
        星期四 = 4,
        星期五 = 5,
        星期六 = 6,
        星期日 = 7,
        每n分 = 8
    }
}
