// Stand-in for the display device SDK's calibration Config. It reads the calibration file that
// DISPLAY_CALIBRATION names ({"screenW": {"value": N}, "screenH": {"value": N}}), with fixed
// defaults when there is none. No device is attached here, so nothing loads from its flash.
using System;
using System.IO;
using System.Text.Json;

namespace HoloPlay
{
    public class Config
    {
        public class ConfigValue
        {
            public float value;
            public int asInt { get { return (int)value; } }
        }

        public delegate void ConfigLoaded(bool flashLoaded, bool fileLoaded);
        public static event ConfigLoaded OnConfigLoadResult;

        static Config instance;

        public ConfigValue screenW = new ConfigValue { value = 2560 };
        public ConfigValue screenH = new ConfigValue { value = 1600 };

        /// <summary>Loads on first use and then raises OnConfigLoadResult once.</summary>
        public static Config Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Config();
                    bool fileLoaded = instance.Load(Environment.GetEnvironmentVariable("DISPLAY_CALIBRATION"));
                    if (OnConfigLoadResult != null) OnConfigLoadResult(false, fileLoaded);
                }
                return instance;
            }
        }

        bool Load(string path)
        {
            try
            {
                using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    screenW.value = doc.RootElement.GetProperty("screenW").GetProperty("value").GetSingle();
                    screenH.value = doc.RootElement.GetProperty("screenH").GetProperty("value").GetSingle();
                }
                return true;
            }
            catch { return false; }
        }
    }
}
