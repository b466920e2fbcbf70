/*
 * Holds the configuration keys as constants, each equal to its own name, so the code that reads
 * settings and the JSON files agree on spelling. Five numbered probe groups of four keys each are
 * defined.
 */
namespace ConfigurationService
{
    public static class SettingNames
    {
        public const string TEMPERATURELOGINTERVAL = "TEMPERATURELOGINTERVAL";
        /// <summary>
        /// In the tests, AREAS holds a comma-separated list of area names and MAX holds the limit.
        /// SHUTDOWN holds a delay that the console labels in minutes, and OFFSET holds an amount
        /// added to the raw reading, so 70 with offset 1.5 gives 71.5.
        /// </summary>
        public const string TEMPMONITOR_1_AREAS = "TEMPMONITOR_1_AREAS";
        public const string TEMPMONITOR_1_MAX = "TEMPMONITOR_1_MAX";
        public const string TEMPMONITOR_1_OFFSET = "TEMPMONITOR_1_OFFSET";
        public const string TEMPMONITOR_1_SHUTDOWN = "TEMPMONITOR_1_SHUTDOWN";
        public const string TEMPMONITOR_2_AREAS = "TEMPMONITOR_2_AREAS";
        public const string TEMPMONITOR_2_MAX = "TEMPMONITOR_2_MAX";
        public const string TEMPMONITOR_2_OFFSET = "TEMPMONITOR_2_OFFSET";
        public const string TEMPMONITOR_2_SHUTDOWN = "TEMPMONITOR_2_SHUTDOWN";
        public const string TEMPMONITOR_3_AREAS = "TEMPMONITOR_3_AREAS";
        public const string TEMPMONITOR_3_MAX = "TEMPMONITOR_3_MAX";
        public const string TEMPMONITOR_3_OFFSET = "TEMPMONITOR_3_OFFSET";
        public const string TEMPMONITOR_3_SHUTDOWN = "TEMPMONITOR_3_SHUTDOWN";
        public const string TEMPMONITOR_4_AREAS = "TEMPMONITOR_4_AREAS";
        public const string TEMPMONITOR_4_MAX = "TEMPMONITOR_4_MAX";
        public const string TEMPMONITOR_4_OFFSET = "TEMPMONITOR_4_OFFSET";
        public const string TEMPMONITOR_4_SHUTDOWN = "TEMPMONITOR_4_SHUTDOWN";
        public const string TEMPMONITOR_5_AREAS = "TEMPMONITOR_5_AREAS";
        public const string TEMPMONITOR_5_MAX = "TEMPMONITOR_5_MAX";
        public const string TEMPMONITOR_5_OFFSET = "TEMPMONITOR_5_OFFSET";
        public const string TEMPMONITOR_5_SHUTDOWN = "TEMPMONITOR_5_SHUTDOWN";
    }
}
