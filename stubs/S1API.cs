// Stand-in for S1API (a modding library, not served): the game clock as 24-hour time (1930 is 19:30),
// set by the host.
namespace S1API.GameTime
{
    public static class TimeManager
    {
        public static int CurrentTime { get; set; }
        public static int GetMinutesFrom24HourTime(int time) => time / 100 * 60 + time % 100;
    }
}
