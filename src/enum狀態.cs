namespace calbeTia
{
    public enum enum狀態
    {
        空手 = 0,
        作多,
        作空,
        停止
    }
}
