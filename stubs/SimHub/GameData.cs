/*
 * Stand-in for the host SDK's game data (the host program is not rebuilt): the game's state and the
 * current frame of status data, with the fields the plugin reads.
 */
namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }

        public bool GameInMenu { get; set; }

        public bool GameReplay { get; set; }

        public StatusData NewData { get; set; }
    }

    public class StatusData
    {
        public double SpeedKmh { get; set; }

        public double Rpms { get; set; }

        public int CarSettings_MaxGears { get; set; }

        public string Gear { get; set; }

        public double Clutch { get; set; }

        public double Throttle { get; set; }
    }
}
