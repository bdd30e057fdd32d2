using System;

namespace LansaVio.Agent
{
    public interface ISensorServices
    {
        bool SensorRunning();
        /// <summary>
        /// Each wait value is the time limit allowed for that operation.
        /// </summary>
        void RestartSensor(TimeSpan wait);
        void StopSensor(TimeSpan wait);
        void StartHelper(TimeSpan wait);
        void StopHelper(TimeSpan wait);
    }

    /// <summary>
    /// Threat data source: Off, LocalOnly or Full.
    /// </summary>
    public enum ThreatFeedMode { Off, LocalOnly, Full }
}
